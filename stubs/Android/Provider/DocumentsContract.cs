// Stands in for the Android platform: DocumentsContract over the external storage provider, whose document
// ids ("primary:" + a path relative to HostDevice.StorageDirectory) are this machine's files.
using Android.App;
using Android.Content;
using Uri = Android.Net.Uri;

namespace Android.Provider;

public static class DocumentsContract
{
    public const string ExternalStorageAuthority = "com.android.externalstorage.documents";
    private const string Root = "primary:";

    public static class Document
    {
        public const string ColumnDocumentId = "document_id";
        public const string ColumnDisplayName = "_display_name";
        public const string ColumnMimeType = "mime_type";
        public const string ColumnSize = "_size";
        public const string MimeTypeDir = "vnd.android.document/directory";
    }

    public static string GetTreeDocumentId(Uri? documentUri)
        => documentUri!.PathSegments is ["tree", var id, ..] ? id : throw new ArgumentException("Invalid URI: " + documentUri);

    public static string GetDocumentId(Uri? documentUri) => documentUri!.PathSegments switch
    {
        ["document", var id, ..] => id,
        ["tree", _, "document", var id, ..] => id,
        _ => throw new ArgumentException("Invalid URI: " + documentUri)
    };

    public static Uri? BuildTreeDocumentUri(string? authority, string? documentId)
        => Uri.Parse($"content://{authority}/tree/{Uri.Encode(documentId!)}");

    public static Uri? BuildDocumentUri(string? authority, string? documentId)
        => Uri.Parse($"content://{authority}/document/{Uri.Encode(documentId!)}");

    public static Uri? BuildDocumentUriUsingTree(Uri? treeUri, string? documentId)
        => Uri.Parse($"{BuildTreeDocumentUri(treeUri!.Authority, GetTreeDocumentId(treeUri))}/document/{Uri.Encode(documentId!)}");

    public static Uri? BuildChildDocumentsUriUsingTree(Uri? treeUri, string? parentDocumentId)
        => Uri.Parse($"{BuildDocumentUriUsingTree(treeUri, parentDocumentId)}/children");

    /// <summary>
    /// The resolver is unused. The answer comes from comparing document ids as text, whereas
    /// Android asks the provider through the resolver.
    /// </summary>
    public static bool IsChildDocument(ContentResolver? resolver, Uri parentDocumentUri, Uri childDocumentUri)
    {
        var parent = GetDocumentId(parentDocumentUri);
        return GetDocumentId(childDocumentUri).StartsWith(parent.EndsWith(':') ? parent : parent + "/", StringComparison.Ordinal);
    }

    // A taken name gets " (1)", " (2)", ... before its extension, as Android's provider does.
    public static Uri? CreateDocument(ContentResolver resolver, Uri parentDocumentUri, string mimeType, string displayName)
    {
        // Here the type only separates folders from files, and a file is created empty. Android's
        // provider also appends an extension that matches the given MIME type.
        var directory = mimeType == Document.MimeTypeDir;
        var path = Path.Combine(PathFor(parentDocumentUri), displayName);
        var (stem, extension) = directory ? (path, "") : (Path.ChangeExtension(path, null), Path.GetExtension(path));
        for (var suffix = 1; File.Exists(path) || Directory.Exists(path); suffix++)
            path = $"{stem} ({suffix}){extension}";
        if (directory) Directory.CreateDirectory(path);
        else File.Create(path).Dispose();
        return Sibling(parentDocumentUri, path);
    }

    public static bool DeleteDocument(ContentResolver resolver, Uri documentUri)
    {
        var path = PathFor(documentUri);
        if (Directory.Exists(path)) Directory.Delete(path, true);
        else if (File.Exists(path)) File.Delete(path);
        else throw new FileNotFoundException(documentUri.ToString());
        return true;
    }

    public static Uri? RenameDocument(ContentResolver resolver, Uri documentUri, string displayName)
    {
        var path = PathFor(documentUri);
        var target = Path.Combine(Path.GetDirectoryName(path)!, displayName);
        if (File.Exists(target) || Directory.Exists(target)) throw new IOException("Name is taken: " + displayName);
        if (Directory.Exists(path)) Directory.Move(path, target);
        else File.Move(path, target);
        return Sibling(documentUri, target);
    }

    // Refuses other providers and any id that leaves the storage folder.
    internal static string PathFor(Uri uri)
    {
        var id = GetDocumentId(uri);
        var storage = HostDevice.StorageDirectory;
        var path = id.StartsWith(Root) ? Path.GetFullPath(Path.Combine(storage, id[Root.Length..])) : "";
        if (uri.Authority != ExternalStorageAuthority || path != storage && !path.StartsWith(storage + Path.DirectorySeparatorChar))
            throw new Java.Lang.SecurityException("No access to " + uri);
        return path;
    }

    /// <summary>
    /// Every file reports application/octet-stream here, whereas Android's external storage
    /// provider gives a type based on the file's extension.
    /// </summary>
    internal static object? Column(string path, string column) => column switch
    {
        Document.ColumnDocumentId => IdFor(path),
        Document.ColumnDisplayName => Path.GetFileName(path),
        Document.ColumnMimeType => Directory.Exists(path) ? Document.MimeTypeDir : "application/octet-stream",
        Document.ColumnSize => File.Exists(path) ? new FileInfo(path).Length : null,
        _ => null
    };

    private static string IdFor(string path)
    {
        var relative = Path.GetRelativePath(HostDevice.StorageDirectory, path);
        return Root + (relative == "." ? "" : relative.Replace(Path.DirectorySeparatorChar, '/'));
    }

    private static Uri? Sibling(Uri documentUri, string path)
        => documentUri.PathSegments[0] == "tree" ? BuildDocumentUriUsingTree(documentUri, IdFor(path)) : BuildDocumentUri(documentUri.Authority, IdFor(path));
}
