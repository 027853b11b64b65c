// Stands in for the Android platform: the resolver, here always talking to the one documents provider
// (DocumentsContract), and keeping persisted URI grants in a file under DATA_DIR.
using System.Text.Json;
using Android.App;
using Android.Database;
using Android.Provider;
using Uri = Android.Net.Uri;

namespace Android.Content;

public class ContentResolver : Java.Lang.Object
{
    private static readonly object GrantLock = new();

    private static string GrantFile => Path.Combine(HostDevice.DataDirectory, "uri_grants.json");

    public IList<UriPermission> PersistedUriPermissions
        => Grants(_ => { }).Select(grant => new UriPermission(Uri.Parse(grant.Key), grant.Value)).ToList();

    // A grant for the same URI gains the new modes.
    public void TakePersistableUriPermission(Uri uri, ActivityFlags modeFlags)
    {
        if ((modeFlags & (ActivityFlags.GrantReadUriPermission | ActivityFlags.GrantWriteUriPermission)) == 0)
            throw new Java.Lang.SecurityException("No persistable permission grants found for " + uri);
        Grants(grants => grants[uri.ToString()] = grants.GetValueOrDefault(uri.ToString()) | modeFlags);
    }

    // Not Android API: takes a grant away, as a user revoking a folder's access does.
    public static void RevokePersistedGrant(string uri) => Grants(grants => grants.Remove(uri));

    // A children URI gives a row per child, a document URI one row.
    public ICursor? Query(Uri uri, string[]? projection, string? selection, string[]? selectionArgs, string? sortOrder)
    {
        var path = DocumentsContract.PathFor(uri);
        var rows = uri.PathSegments[^1] == "children"
            ? Directory.GetFileSystemEntries(path).Order(StringComparer.Ordinal).ToArray()
            : File.Exists(path) || Directory.Exists(path) ? [path] : throw new FileNotFoundException(uri.ToString());
        return new MatrixCursor(rows.Select(row => projection!.Select(column => DocumentsContract.Column(row, column)).ToArray()).ToList());
    }

    public Stream? OpenInputStream(Uri uri) => new FileStream(DocumentsContract.PathFor(uri), FileMode.Open, FileAccess.Read);

    // Both "w" and "rwt" truncate: the provider here writes plain files.
    public Stream? OpenOutputStream(Uri uri, string mode) => new FileStream(DocumentsContract.PathFor(uri), FileMode.Truncate, FileAccess.Write);

    private static Dictionary<string, ActivityFlags> Grants(Action<Dictionary<string, ActivityFlags>> change)
    {
        lock (GrantLock)
        {
            var grants = File.Exists(GrantFile) ? JsonSerializer.Deserialize<Dictionary<string, ActivityFlags>>(File.ReadAllBytes(GrantFile))! : [];
            change(grants);
            File.WriteAllBytes(GrantFile, JsonSerializer.SerializeToUtf8Bytes(grants));
            return grants;
        }
    }
}

public class UriPermission(Uri? uri, ActivityFlags modes) : Java.Lang.Object
{
    public Uri? Uri { get; } = uri;

    public bool IsReadPermission => modes.HasFlag(ActivityFlags.GrantReadUriPermission);

    public bool IsWritePermission => modes.HasFlag(ActivityFlags.GrantWriteUriPermission);
}
