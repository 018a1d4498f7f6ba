using System.Text;
using System.Text.Json;

namespace Synapse.Core.Artifacts;

public static class CsvWriter
{
    /// <summary>
    /// A JSON array of objects as RFC 4180 CSV: the header is the union of the columns in
    /// first-seen order, nested values are written as JSON text, null as an empty field.
    /// </summary>
    public static string FromJsonArray(string json)
    {
        using var document = JsonDocument.Parse(json);
        var rows = document.RootElement.EnumerateArray().ToList();
        var columns = rows.SelectMany(row => row.EnumerateObject().Select(property => property.Name)).Distinct(StringComparer.Ordinal).ToList();
        var csv = new StringBuilder();
        csv.Append(string.Join(",", columns.Select(Quote))).Append("\r\n");
        foreach (var row in rows)
        {
            csv.Append(string.Join(",", columns.Select(column => Quote(row.TryGetProperty(column, out var value) ? Text(value) : ""))));
            csv.Append("\r\n");
        }

        return csv.ToString();
    }

    private static string Text(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.String => value.GetString() ?? "",
        JsonValueKind.Null or JsonValueKind.Undefined => "",
        _ => value.GetRawText(),
    };

    private static string Quote(string field)
        => field.IndexOfAny([',', '"', '\r', '\n']) >= 0 ? "\"" + field.Replace("\"", "\"\"") + "\"" : field;
}
