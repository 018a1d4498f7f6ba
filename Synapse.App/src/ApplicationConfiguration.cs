using System.Runtime.CompilerServices;

namespace Synapse.App;

/// <summary>net48 has no generated ApplicationConfiguration: visual styles on, compatible text rendering off.</summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}

/// <summary>
/// net48's TextBox has no PlaceholderText. Mono draws no cue banner, so the text is only kept.
/// </summary>
internal static class TextBoxPlaceholder
{
    private static readonly ConditionalWeakTable<TextBox, string> Texts = new();

    extension(TextBox textBox)
    {
        public string PlaceholderText
        {
            get => Texts.TryGetValue(textBox, out var text) ? text : "";
            set
            {
                Texts.Remove(textBox);
                Texts.Add(textBox, value ?? "");
            }
        }
    }
}
