// Stands in for the Android platform: Intent, the message that names what to start and carries its data.
using Uri = Android.Net.Uri;

namespace Android.Content;

[Flags]
public enum ActivityFlags
{
    GrantReadUriPermission = 0x1,
    GrantWriteUriPermission = 0x2,
    GrantPersistableUriPermission = 0x40,
    GrantPrefixUriPermission = 0x80
}

public class Intent : Java.Lang.Object
{
    public const string ActionView = "android.intent.action.VIEW";
    public const string ActionOpenDocumentTree = "android.intent.action.OPEN_DOCUMENT_TREE";
    public const string ActionOpenDocument = "android.intent.action.OPEN_DOCUMENT";
    public const string ActionCreateDocument = "android.intent.action.CREATE_DOCUMENT";
    public const string CategoryDefault = "android.intent.category.DEFAULT";
    public const string CategoryBrowsable = "android.intent.category.BROWSABLE";
    public const string CategoryOpenable = "android.intent.category.OPENABLE";
    public const string ExtraAllowMultiple = "android.intent.extra.ALLOW_MULTIPLE";
    public const string ExtraTitle = "android.intent.extra.TITLE";

    private readonly Dictionary<string, object?> _extras = [];

    public Intent()
    {
    }

    public Intent(string? action) => Action = action;

    public Intent(Context packageContext, Type type) => ComponentType = type;

    // The class the stand-in creates when the intent is started or delivered.
    public Type? ComponentType { get; set; }
    public string? Action { get; set; }
    public Uri? Data { get; set; }
    public ActivityFlags Flags { get; set; }
    public ClipData? ClipData { get; set; }
    public string? Type { get; set; }
    public List<string> Categories { get; } = [];

    public Intent AddFlags(ActivityFlags flags) => With(() => Flags |= flags);
    public Intent SetType(string? type) => With(() => Type = type);
    public Intent SetData(Uri? data) => With(() => Data = data);
    public Intent AddCategory(string category) => With(() => Categories.Add(category));
    public Intent PutExtra(string name, string? value) => With(() => _extras[name] = value);
    public Intent PutExtra(string name, bool value) => With(() => _extras[name] = value);
    public Intent PutExtra(string name, int value) => With(() => _extras[name] = value);
    public Intent PutExtra(string name, long value) => With(() => _extras[name] = value);

    public string? GetStringExtra(string name) => _extras.GetValueOrDefault(name) as string;
    public bool GetBooleanExtra(string name, bool defaultValue) => _extras.GetValueOrDefault(name) as bool? ?? defaultValue;
    public long GetLongExtra(string name, long defaultValue) => _extras.GetValueOrDefault(name) as long? ?? defaultValue;

    public override string ToString() => $"Intent {{ act={Action} dat={Data} typ={Type} cmp={ComponentType?.Name} }}";

    private Intent With(Action change)
    {
        change();
        return this;
    }
}
