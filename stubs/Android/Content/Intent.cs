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

    public Intent AddFlags(ActivityFlags flags) => With(() => Flags |= flags);
    public Intent SetData(Uri? data) => With(() => Data = data);

    // The type, categories and extras only steer the activity Android would start; nothing here reads them.
    public Intent SetType(string? type) => this;
    public Intent AddCategory(string category) => this;
    public Intent PutExtra(string name, string? value) => this;
    public Intent PutExtra(string name, bool value) => this;

    private Intent With(Action change)
    {
        change();
        return this;
    }
}
