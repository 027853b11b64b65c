/*
 * Decides from the URI text alone whether one SAF tree URI names the same folder as, or a folder
 * inside, another, without querying any provider. Each URI is split into authority, storage root
 * and a normalised relative path, and the paths are compared per segment.
 */
namespace LockBox.Android;

/// <summary>
/// Compares SAF tree components without treating a common name prefix as a parent.
/// </summary>
internal static class SafTreePath
{
    /// <summary>
    /// Authority and root must match ignoring case before paths are compared; an unparsable URI
    /// gives false.
    /// </summary>
    public static bool IsSameOrDescendant(string candidateTreeUri, string ancestorTreeUri)
        => TryParse(candidateTreeUri, out TreeLocation candidate)
            && TryParse(ancestorTreeUri, out TreeLocation ancestor)
            && candidate.Provider.Equals(ancestor.Provider, StringComparison.OrdinalIgnoreCase)
            && candidate.Root.Equals(ancestor.Root, StringComparison.OrdinalIgnoreCase)
            && IsSameOrDescendantPath(candidate.RelativePath, ancestor.RelativePath);

    /// <summary>
    /// An empty ancestor path is the storage root and contains everything. Matching needs a whole
    /// segment: "Docs/Work/a" is under "Docs/Work", "Docs/Workshop" is not.
    /// </summary>
    private static bool IsSameOrDescendantPath(string candidate, string ancestor)
    {
        if (ancestor.Length == 0)
            return true;
        return candidate.Equals(ancestor, StringComparison.OrdinalIgnoreCase)
            || candidate.StartsWith(ancestor + "/", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Only absolute content URIs with an authority and a segment after "tree" parse. For the id
    /// "primary:Docs\\Work//a", root is "primary:" and the relative path becomes "Docs/Work/a"; an
    /// id with no colon has an empty root.
    /// </summary>
    private static bool TryParse(string value, out TreeLocation location)
    {
        location = default;
        if (!Uri.TryCreate(value, UriKind.Absolute, out Uri? uri)
            || !uri.Scheme.Equals("content", StringComparison.OrdinalIgnoreCase)
            || string.IsNullOrWhiteSpace(uri.Authority))
        {
            return false;
        }

        try
        {
            string[] segments = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
            int tree = Array.FindIndex(segments, segment => segment.Equals("tree", StringComparison.OrdinalIgnoreCase));
            if (tree < 0 || tree + 1 >= segments.Length)
                return false;

            string documentId = Uri.UnescapeDataString(segments[tree + 1]).Replace('\\', '/');
            int separator = documentId.IndexOf(':');
            string root = separator >= 0 ? documentId[..(separator + 1)] : "";
            string relativePath = separator >= 0 ? documentId[(separator + 1)..] : documentId;
            relativePath = string.Join('/', relativePath.Split('/', StringSplitOptions.RemoveEmptyEntries));
            location = new TreeLocation(uri.Authority, root, relativePath);
            return true;
        }
        catch (UriFormatException)
        {
            return false;
        }
    }

    private readonly record struct TreeLocation(string Provider, string Root, string RelativePath);

}
