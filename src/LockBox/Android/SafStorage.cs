/*
 * Moves files between app-local storage and Storage Access Framework documents through the
 * application's ContentResolver. Callers mostly pass URIs as strings; these are parsed and, for
 * trees, turned into the tree's root document URI. Tree walks, tree deletes and name checks all
 * list children through QueryChildren. Copies into a tree stage each file under a temporary name
 * and report each created document URI through an optional callback, whose list DeleteDocuments
 * can later take. Copies out of a tree choose non-colliding local names and cap nesting depth,
 * children per directory and total documents.
 */
using Android.Content;
using Android.Database;
using Android.Provider;
using Uri = Android.Net.Uri;

namespace LockBox.Android;

internal sealed class SafStorage
{
    /// <summary>
    /// Deepest recursion level allowed; the first call uses depth 0, so directories up to 256
    /// levels below the root are walked before an IOException.
    /// </summary>
    private const int MaxTraversalDepth = 256;
    /// <summary>
    /// Upper bound on documents counted across one CopyTreeToDirectoryAsync call, shared through
    /// CopyTraversalState.
    /// </summary>
    private const int MaxDocumentsPerTree = 1_000_000;
    /// <summary>
    /// Rows read from one child listing before QueryChildren throws.
    /// </summary>
    private const int MaxChildrenPerDirectory = 100_000;
    /// <summary>
    /// Column order is relied on by index in QueryChildren: 0 id, 1 display name, 2 MIME type, 3
    /// size.
    /// </summary>
    private static readonly string[] DocumentProjection =
    [
        DocumentsContract.Document.ColumnDocumentId,
        DocumentsContract.Document.ColumnDisplayName,
        DocumentsContract.Document.ColumnMimeType,
        DocumentsContract.Document.ColumnSize
    ];

    /// <summary>
    /// Holds the application context, not the context passed to the constructor, so that object is
    /// not referenced after construction.
    /// </summary>
    private readonly Context _context;

    public SafStorage(Context context)
    {
        _context = context.ApplicationContext!;
    }

    private ContentResolver Resolver => _context.ContentResolver!;

    /// <summary>
    /// Keeps only the read and write grant bits from the flags; any SecurityException from the
    /// provider is swallowed, so the call returns normally whether or not the grant was persisted.
    /// </summary>
    public void PersistAccess(Uri uri, ActivityFlags flags)
    {
        var permissions = flags & (ActivityFlags.GrantReadUriPermission | ActivityFlags.GrantWriteUriPermission);
        try
        {
            Resolver.TakePersistableUriPermission(uri, permissions);
        }
        catch (Java.Lang.SecurityException)
        {
        }
    }

    /// <summary>
    /// Parses and reformats the string so the ordinal comparison runs against the same textual form
    /// the platform reports for persisted grants; read or write is checked only when requested.
    /// </summary>
    public bool HasPersistedAccess(string uriValue, bool requireRead, bool requireWrite)
    {
        string expected = ParseUri(uriValue).ToString()!;
        return Resolver.PersistedUriPermissions!.Any(permission =>
            string.Equals(permission.Uri?.ToString(), expected, StringComparison.Ordinal)
            && (!requireRead || permission.IsReadPermission)
            && (!requireWrite || permission.IsWritePermission));
    }

    /// <summary>
    /// The textual check via SafTreePath runs first. On Android 10 (API 29) and later, a provider
    /// with the same authority is then asked whether the candidate's root document lies under the
    /// ancestor's. Any exception, including a parse failure, gives false.
    /// </summary>
    public bool IsSameOrDescendantTree(string candidateTreeUri, string ancestorTreeUri)
    {
        if (SafTreePath.IsSameOrDescendant(candidateTreeUri, ancestorTreeUri))
            return true;
        if (!OperatingSystem.IsAndroidVersionAtLeast(29))
            return false;
        try
        {
            Uri candidate = ParseUri(candidateTreeUri);
            Uri ancestor = ParseUri(ancestorTreeUri);
            return string.Equals(candidate.Authority, ancestor.Authority, StringComparison.OrdinalIgnoreCase)
                && DocumentsContract.IsChildDocument(
                    Resolver,
                    RootDocumentUri(ancestor),
                    RootDocumentUri(candidate));
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Reads only the display-name column; with no cursor or no row it falls back to the URI's last
    /// path segment, and "document" covers a null in either case.
    /// </summary>
    public string GetDisplayName(Uri uri)
    {
        using ICursor? cursor = Resolver.Query(
            uri,
            [DocumentsContract.Document.ColumnDisplayName],
            null,
            null,
            null);
        return cursor is not null && cursor.MoveToFirst()
            ? cursor.GetString(0) ?? "document"
            : uri.LastPathSegment ?? "document";
    }

    /// <summary>
    /// Creates a local directory named after the tree's root document; an existing directory of
    /// that name is reused, and the children copied into it still get unique names. The returned
    /// path is that directory.
    /// </summary>
    public async Task<string> CopyTreeToDirectoryAsync(
        string treeUriValue,
        string targetParentDirectory,
        CancellationToken cancellationToken)
    {
        Uri tree = ParseUri(treeUriValue);
        Uri root = RootDocumentUri(tree);
        string sourceName = SafDocumentName.Sanitize(GetDisplayName(root));
        string targetRoot = Path.Combine(targetParentDirectory, sourceName);
        Directory.CreateDirectory(targetRoot);
        await CopyDocumentChildrenAsync(root, targetRoot, new CopyTraversalState(), 0, cancellationToken);
        return targetRoot;
    }

    /// <summary>
    /// An empty list throws before anything is created. Duplicate URI strings are copied once. The
    /// primary path is the first copied file ending in ".lbx" (any case), else the first copied
    /// file; for ["a.txt", "b.LBX"] it is the path of b.LBX.
    /// </summary>
    public async Task<(string Primary, List<string> Paths)> CopyDocumentsToDirectoryAsync(
        IReadOnlyList<string> uriValues,
        string targetDirectory,
        CancellationToken cancellationToken)
    {
        if (uriValues.Count == 0)
            throw new InvalidOperationException(Localizer.Translate("ErrorChooseContainerPath"));
        Directory.CreateDirectory(targetDirectory);
        var paths = new List<string>();
        foreach (string uriValue in uriValues.Distinct(StringComparer.Ordinal))
        {
            cancellationToken.ThrowIfCancellationRequested();
            Uri document = ParseUri(uriValue);
            string name = SafDocumentName.Sanitize(GetDisplayName(document));
            string path = UniquePath(targetDirectory, name);
            await CopyDocumentToFileAsync(document, path, cancellationToken);
            paths.Add(path);
        }

        return (
            paths.FirstOrDefault(path => Path.GetFileName(path).EndsWith(
                ".lbx",
                StringComparison.OrdinalIgnoreCase)) ?? paths[0],
            paths);
    }

    /// <summary>
    /// A blank outputName falls back to the source file name; the file lands directly under the
    /// tree's root document.
    /// </summary>
    public async Task CopyFileToTreeAsync(
        string sourceFilePath,
        string treeUriValue,
        string outputName,
        CancellationToken cancellationToken,
        Action<string>? createdDocument = null)
    {
        Uri root = RootDocumentUri(ParseUri(treeUriValue));
        string name = SafDocumentName.Sanitize(
            string.IsNullOrWhiteSpace(outputName)
                ? Path.GetFileName(sourceFilePath)
                : outputName);
        await CopyFileToDocumentAsync(sourceFilePath, root, name, cancellationToken, createdDocument);
    }

    public async Task ReplaceDocumentContentsAsync(
        string sourceFilePath,
        string documentUriValue,
        CancellationToken cancellationToken)
    {
        Uri document = ParseUri(documentUriValue);
        // The source is opened first, so a missing file fails before the document is touched.
        await using var input = new FileStream(
            sourceFilePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            1024 * 1024,
            FileOptions.Asynchronous | FileOptions.SequentialScan);
        // "rwt" truncates existing content; providers rejecting that mode, by a null or by throwing, are
        // retried with "w", which may not truncate on every provider.
        Stream? truncating;
        try
        {
            truncating = Resolver.OpenOutputStream(document, "rwt");
        }
        catch (Exception)
        {
            truncating = null;
        }
        // The display name is queried only when both open attempts give no stream.
        await using Stream output = truncating
            ?? Resolver.OpenOutputStream(document, "w")
            ?? throw new IOException(Localizer.Translate("ErrorMessageGeneric") + " (" + GetDisplayName(document) + ")");
        await input.CopyToAsync(output, 1024 * 1024, cancellationToken);
        await output.FlushAsync(cancellationToken);
    }

    /// <summary>
    /// Files go into the tree's root one by one; a name that already exists there throws and stops
    /// the loop, leaving earlier copies in place.
    /// </summary>
    public async Task CopyFilesToTreeAsync(
        IEnumerable<string> sourceFilePaths,
        string treeUriValue,
        CancellationToken cancellationToken,
        Action<string>? createdDocument = null)
    {
        Uri tree = ParseUri(treeUriValue);
        Uri root = RootDocumentUri(tree);
        foreach (string path in sourceFilePaths)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await CopyFileToDocumentAsync(
                path,
                root,
                SafDocumentName.Sanitize(Path.GetFileName(path)),
                cancellationToken,
                createdDocument);
        }
    }

    public async Task CopyDirectoryToTreeAsync(
        string sourceDirectory,
        string treeUriValue,
        CancellationToken cancellationToken,
        Action<string>? createdDocument = null)
    {
        Uri tree = ParseUri(treeUriValue);
        await CopyDirectoryContentsAsync(sourceDirectory, RootDocumentUri(tree), cancellationToken, createdDocument);
    }

    /// <summary>
    /// The list is reversed before removing duplicates, so the last occurrence of each URI decides
    /// its position and later-reported documents go first; with the callback order used here, files
    /// and subdirectories come before the directories that hold them. An exception on one URI
    /// clears the result and the loop continues.
    /// </summary>
    public bool DeleteDocuments(IEnumerable<string> documentUriValues)
    {
        bool complete = true;
        foreach (string uriValue in documentUriValues.Reverse().Distinct(StringComparer.Ordinal))
        {
            try
            {
                Uri document = ParseUri(uriValue);
                DocumentsContract.DeleteDocument(Resolver, document);
            }
            catch
            {
                complete = false;
            }
        }

        return complete;
    }

    /// <summary>
    /// If the provider deletes the root document, the call ends there; when it returns false or
    /// throws, only the root's direct children are deleted and the root itself is kept.
    /// </summary>
    public void DeleteTree(string treeUriValue)
    {
        Uri tree = ParseUri(treeUriValue);
        Uri root = RootDocumentUri(tree);
        try
        {
            if (DocumentsContract.DeleteDocument(Resolver, root))
                return;
        }
        catch
        {
            // Fall back to deleting the root's children.
        }

        DeleteChildren(root);
    }

    public void DeleteTreeContents(string treeUriValue)
    {
        Uri tree = ParseUri(treeUriValue);
        DeleteChildren(RootDocumentUri(tree));
    }

    /// <summary>
    /// Each direct child is tried even after a failure; the IOException raised at the end names at
    /// most the first ten that failed.
    /// </summary>
    private void DeleteChildren(Uri root)
    {
        var failures = new List<string>();
        foreach (SafDocument child in QueryChildren(root))
        {
            try
            {
                if (!DocumentsContract.DeleteDocument(Resolver, child.Uri))
                    failures.Add(child.DisplayName);
            }
            catch
            {
                failures.Add(child.DisplayName);
            }
        }
        if (failures.Count > 0)
            throw new IOException(Localizer.Translate("ErrorMessageGeneric") + " (" + string.Join(", ", failures.Take(10)) + ")");
    }

    /// <summary>
    /// Depth and the visited set both guard against unbounded walks: a document URI reached a
    /// second time in one copy throws instead of being copied again. Every child, file or
    /// directory, counts toward MaxDocumentsPerTree.
    /// </summary>
    private async Task CopyDocumentChildrenAsync(
        Uri parentDocument,
        string targetDirectory,
        CopyTraversalState traversal,
        int depth,
        CancellationToken cancellationToken)
    {
        if (depth > MaxTraversalDepth
            || !traversal.VisitedDocuments.Add(parentDocument.ToString() ?? ""))
        {
            throw new IOException(Localizer.Translate("ErrorMessageGeneric"));
        }

        foreach (SafDocument child in QueryChildren(parentDocument))
        {
            cancellationToken.ThrowIfCancellationRequested();
            traversal.DocumentCount++;
            if (traversal.DocumentCount > MaxDocumentsPerTree)
                throw new IOException(Localizer.Translate("ErrorMessageGeneric"));
            string name = SafDocumentName.Sanitize(child.DisplayName);
            // A sibling whose sanitized name matches an earlier one gets a numbered suffix instead
            // of overwriting it.
            string path = UniquePath(targetDirectory, name);
            if (child.IsDirectory)
            {
                Directory.CreateDirectory(path);
                await CopyDocumentChildrenAsync(child.Uri, path, traversal, depth + 1, cancellationToken);
            }
            else
            {
                await CopyDocumentToFileAsync(child.Uri, path, cancellationToken);
            }
        }
    }

    /// <summary>
    /// Subdirectories are handled before files. An existing child of the same name
    /// (case-insensitive) is reused when it is a directory and throws when it is a file. Only newly
    /// created directories are reported. Files keep their name, so a file already present in the
    /// tree throws in CopyFileToDocumentAsync.
    /// </summary>
    private async Task CopyDirectoryContentsAsync(
        string sourceDirectory,
        Uri parentDocument,
        CancellationToken cancellationToken,
        Action<string>? createdDocument,
        int depth = 0)
    {
        if (depth > MaxTraversalDepth)
            throw new IOException(Localizer.Translate("ErrorMessageGeneric"));

        foreach (string directory in Directory.EnumerateDirectories(sourceDirectory))
        {
            cancellationToken.ThrowIfCancellationRequested();
            SafDocument? existing = FindChild(parentDocument, Path.GetFileName(directory));
            if (existing is not null && !existing.IsDirectory)
                throw new IOException(Localizer.Translate("ErrorMessageGeneric") + " (" + Path.GetFileName(directory) + ")");
            Uri? child = existing?.Uri;
            if (child is null)
            {
                child = DocumentsContract.CreateDocument(
                    Resolver,
                    parentDocument,
                    DocumentsContract.Document.MimeTypeDir,
                    Path.GetFileName(directory));
                if (child is not null)
                    createdDocument?.Invoke(child.ToString()!);
            }
            if (child is null)
                throw new IOException(Localizer.Translate("ErrorMessageGeneric") + " (" + Path.GetFileName(directory) + ")");
            await CopyDirectoryContentsAsync(directory, child, cancellationToken, createdDocument, depth + 1);
        }

        foreach (string file in Directory.EnumerateFiles(sourceDirectory))
        {
            cancellationToken.ThrowIfCancellationRequested();
            await CopyFileToDocumentAsync(
                file,
                parentDocument,
                Path.GetFileName(file),
                cancellationToken,
                createdDocument);
        }
    }

    /// <summary>
    /// Each call lists the parent's children twice or more through FindChild, and the name check is
    /// case-insensitive, so "A.txt" blocks "a.txt".
    /// </summary>
    private async Task CopyFileToDocumentAsync(
        string sourceFilePath,
        Uri parentDocument,
        string outputName,
        CancellationToken cancellationToken,
        Action<string>? createdDocument)
    {
        outputName = SafDocumentName.Sanitize(outputName);
        // Files ending in ".lbx" (any case) get the custom MIME type, others the generic binary
        // type.
        string mime = outputName.EndsWith(
            ".lbx",
            StringComparison.OrdinalIgnoreCase) ? "application/x-lockbox" : "application/octet-stream";
        if (FindChild(parentDocument, outputName) is not null)
            throw new IOException(Localizer.Translate("ErrorMessageGeneric") + " (" + outputName + ")");

        // Write to an unreserved temporary document first, then attempt an atomic
        // provider rename. Providers that do not support rename fall back to a
        // final creation plus temporary deletion.
        string temporaryName = $"lockbox-stage-{Guid.NewGuid():N}.tmp";
        Uri stagingDocument = DocumentsContract.CreateDocument(
            Resolver,
            parentDocument,
            mime,
            temporaryName) ?? throw new IOException(Localizer.Translate("ErrorMessageGeneric") + " (" + outputName + ")");
        // The staging URI is reported before writing so the caller can remove it if later steps
        // fail.
        createdDocument?.Invoke(stagingDocument.ToString()!);

        try
        {
            await WriteFileToDocumentAsync(sourceFilePath, stagingDocument, outputName, cancellationToken);
        }
        catch
        {
            try { DocumentsContract.DeleteDocument(Resolver, stagingDocument); } catch { }
            throw;
        }

        // Rename may return a new URI for the same document; that URI is reported as well.
        Uri? renamed;
        try
        {
            renamed = DocumentsContract.RenameDocument(Resolver, stagingDocument, outputName);
        }
        catch
        {
            renamed = null;
        }

        if (renamed is not null)
        {
            createdDocument?.Invoke(renamed.ToString()!);
            return;
        }

        // When rename gave no URI but a child with the final name now exists, the method returns
        // as if the copy had succeeded.
        if (FindChild(parentDocument, outputName) is not null)
            return;

        // Without rename, the file is written a second time into a document created under the
        // final name, and the staging document is then deleted on a best-effort basis.
        Uri outputDocument = DocumentsContract.CreateDocument(Resolver, parentDocument, mime, outputName)
            ?? throw new IOException(Localizer.Translate("ErrorMessageGeneric") + " (" + outputName + ")");
        createdDocument?.Invoke(outputDocument.ToString()!);
        try
        {
            await WriteFileToDocumentAsync(sourceFilePath, outputDocument, outputName, cancellationToken);
        }
        catch
        {
            try { DocumentsContract.DeleteDocument(Resolver, outputDocument); } catch { }
            throw;
        }
        try { DocumentsContract.DeleteDocument(Resolver, stagingDocument); } catch { }
    }

    private async Task WriteFileToDocumentAsync(
        string sourceFilePath,
        Uri outputDocument,
        string outputName,
        CancellationToken cancellationToken)
    {
        await using var input = new FileStream(
            sourceFilePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            1024 * 1024,
            FileOptions.Asynchronous | FileOptions.SequentialScan);
        await using Stream output = Resolver.OpenOutputStream(outputDocument, "w")
            ?? throw new IOException(Localizer.Translate("ErrorMessageGeneric") + " (" + outputName + ")");
        await input.CopyToAsync(output, 1024 * 1024, cancellationToken);
        await output.FlushAsync(cancellationToken);
    }

    /// <summary>
    /// FileMode.CreateNew makes the open fail if the path already exists; callers pass a name
    /// chosen by UniquePath.
    /// </summary>
    private async Task CopyDocumentToFileAsync(Uri documentUri, string outputPath, CancellationToken cancellationToken)
    {
        await using Stream input = Resolver.OpenInputStream(documentUri)
            ?? throw new IOException(Localizer.Translate("ErrorMessageGeneric") + " (" + GetDisplayName(documentUri) + ")");
        await using var output = new FileStream(
            outputPath,
            FileMode.CreateNew,
            FileAccess.Write,
            FileShare.None,
            1024 * 1024,
            FileOptions.Asynchronous | FileOptions.SequentialScan);
        await input.CopyToAsync(output, 1024 * 1024, cancellationToken);
        await output.FlushAsync(cancellationToken);
    }

    /// <summary>
    /// The parent must be a tree-based document URI, since both the child listing URI and each
    /// child's URI are built from it. Rows with a blank id are skipped; missing name or MIME fall
    /// back to "document" and binary, a null size to 0. Only the directory MIME type marks a child
    /// as a directory.
    /// </summary>
    private IReadOnlyList<SafDocument> QueryChildren(Uri parentDocument)
    {
        Uri children = DocumentsContract.BuildChildDocumentsUriUsingTree(
            parentDocument,
            DocumentsContract.GetDocumentId(parentDocument))!;
        var values = new List<SafDocument>();
        using ICursor? cursor = Resolver.Query(children, DocumentProjection, null, null, null);
        while (cursor is not null && cursor.MoveToNext())
        {
            if (values.Count >= MaxChildrenPerDirectory)
                throw new IOException(Localizer.Translate("ErrorMessageGeneric"));
            string? id = cursor.GetString(0);
            if (string.IsNullOrWhiteSpace(id))
                continue;
            Uri uri = DocumentsContract.BuildDocumentUriUsingTree(parentDocument, id)!;
            string name = cursor.GetString(1) ?? "document";
            string mime = cursor.GetString(2) ?? "application/octet-stream";
            long size = cursor.IsNull(3) ? 0 : cursor.GetLong(3);
            values.Add(new SafDocument(uri, name, mime == DocumentsContract.Document.MimeTypeDir, size));
        }

        return values;
    }

    /// <summary>
    /// Lists all children on every call and returns the first whose display name matches ignoring
    /// case.
    /// </summary>
    private SafDocument? FindChild(Uri parentDocument, string name)
        => QueryChildren(parentDocument).FirstOrDefault(child =>
            child.DisplayName.Equals(name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Maps a tree URI to the document URI of the tree's top document.
    /// </summary>
    private static Uri RootDocumentUri(Uri treeUri)
        => DocumentsContract.BuildDocumentUriUsingTree(treeUri, DocumentsContract.GetTreeDocumentId(treeUri))!;

    private static Uri ParseUri(string value)
        => Uri.Parse(value) ?? throw new InvalidOperationException(Localizer.Translate("ErrorMessageGeneric"));

    /// <summary>
    /// Tries the plain name, then inserts -1, -2, … before the extension, checking both files and
    /// directories: "report.pdf" becomes "report-1.pdf"; "archive.tar.gz" becomes
    /// "archive.tar-1.gz".
    /// </summary>
    private static string UniquePath(string directory, string fileName)
    {
        string path = Path.Combine(directory, fileName);
        if (!File.Exists(path) && !Directory.Exists(path))
            return path;
        string name = Path.GetFileNameWithoutExtension(fileName);
        string extension = Path.GetExtension(fileName);
        for (int suffix = 1; ; suffix++)
        {
            path = Path.Combine(directory, $"{name}-{suffix}{extension}");
            if (!File.Exists(path) && !Directory.Exists(path))
                return path;
        }
    }

    private sealed record SafDocument(Uri Uri, string DisplayName, bool IsDirectory, long Size);

    /// <summary>
    /// One instance is shared by all recursive calls of a single tree copy, so the count and
    /// visited set cover the whole tree.
    /// </summary>
    private sealed class CopyTraversalState
    {
        public int DocumentCount { get; set; }

        public HashSet<string> VisitedDocuments { get; } = new(StringComparer.Ordinal);
    }
}
