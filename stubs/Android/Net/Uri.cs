// Stands in for the Android platform: android.net.Uri, kept as the string it was parsed from.
namespace Android.Net;

public class Uri : Java.Lang.Object
{
    private readonly string _value;

    private Uri(string value) => _value = value;

    public string? Authority
        => _value.Contains("://") ? _value[(_value.IndexOf("://") + 3)..].Split('/', '?', '#')[0] : null;

    // Decoded, as Android gives them; the query and fragment are not part of the path.
    public IList<string> PathSegments
    {
        get
        {
            var rest = Authority is null ? "" : _value[(_value.IndexOf("://") + 3 + Authority.Length)..];
            return rest.Split('?', '#')[0].Split('/', StringSplitOptions.RemoveEmptyEntries)
                .Select(System.Uri.UnescapeDataString).ToList();
        }
    }

    public string? LastPathSegment => PathSegments.LastOrDefault();

    public static Uri? Parse(string? value) => value is null ? null : new Uri(value);

    // Android's Uri.encode: everything but letters, digits and _-!.~'()* is escaped.
    public static string Encode(string value)
        => System.Uri.EscapeDataString(value).Replace("%21", "!").Replace("%27", "'")
            .Replace("%28", "(").Replace("%29", ")").Replace("%2A", "*");

    public override string ToString() => _value;
}
