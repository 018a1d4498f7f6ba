// Stand-in for the AutoCount SDK (the accounting program can't be had here): one business type
// to call. Items live in memory per account book while the process runs.
using System.Collections.Concurrent;
using System.Data;
using AutoCount.Authentication;
using AutoCount.Data;

namespace AutoCount.Stock;

public sealed class Item
{
    public string ItemCode { get; set; } = "";
    public string Description { get; set; } = "";
    public decimal UnitPrice { get; set; }
}

public sealed class ItemDataAccess
{
    private static readonly ConcurrentDictionary<string, ConcurrentDictionary<string, Item>> Books = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, Item> _items;

    private ItemDataAccess(DBSetting dbSetting)
        => _items = Books.GetOrAdd(dbSetting.DBName, _ => new(StringComparer.OrdinalIgnoreCase));

    public static ItemDataAccess Create(UserSession userSession, DBSetting dbSetting)
    {
        userSession.CheckHasLogined();
        return new ItemDataAccess(dbSetting);
    }

    public DataTable GetItems()
    {
        var table = new DataTable("Item");
        table.Columns.Add("ItemCode", typeof(string));
        table.Columns.Add("Description", typeof(string));
        table.Columns.Add("UnitPrice", typeof(decimal));
        foreach (var item in _items.Values.OrderBy(item => item.ItemCode, StringComparer.OrdinalIgnoreCase))
            table.Rows.Add(item.ItemCode, item.Description, item.UnitPrice);
        return table;
    }

    public Item? GetItem(string itemCode) => _items.TryGetValue(itemCode, out var item) ? Copy(item) : null;

    public Item NewItem() => new();

    public void SaveItem(Item item)
    {
        if (string.IsNullOrWhiteSpace(item.ItemCode)) throw new ArgumentException("Item code is required.");
        _items[item.ItemCode] = Copy(item);
    }

    public void DeleteItem(string itemCode)
    {
        if (!_items.TryRemove(itemCode, out _)) throw new InvalidOperationException("Item '" + itemCode + "' does not exist.");
    }

    private static Item Copy(Item item) => new() { ItemCode = item.ItemCode, Description = item.Description, UnitPrice = item.UnitPrice };
}
