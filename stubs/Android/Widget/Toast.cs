// Stands in for the Android platform: toasts are recorded for the host to print.
using Android.Content;

namespace Android.Widget;

public enum ToastLength
{
    Short = 0
}

public class Toast : Java.Lang.Object
{
    private readonly string _text;

    private Toast(string text) => _text = text;

    internal static List<string> Shown { get; } = [];

    public static Toast? MakeText(Context? context, string? text, ToastLength duration) => new(text ?? "");

    public virtual void Show()
    {
        lock (Shown) Shown.Add(_text);
    }
}
