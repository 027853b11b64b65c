// Stands in for the Android platform: the clipboard and the ClipData that also carries a picker's several results.
using Uri = Android.Net.Uri;

namespace Android.Content;

public class ClipData : Java.Lang.Object
{
    private readonly List<Item> _items = [];

    public ClipData(string? label, string[] mimeTypes, Item item)
    {
        _items.Add(item);
    }

    public int ItemCount => _items.Count;

    public static ClipData NewPlainText(string? label, string? text) => new(label, ["text/plain"], new Item(text));

    public void AddItem(Item item) => _items.Add(item);

    public Item? GetItemAt(int index) => _items[index];

    public class Item : Java.Lang.Object
    {
        public Item(string? text) => Text = text;

        public Item(Uri? uri) => Uri = uri;

        public string? Text { get; }

        public Uri? Uri { get; }
    }
}

public class ClipboardManager : Java.Lang.Object
{
    public ClipData? PrimaryClip { get; set; }
}
