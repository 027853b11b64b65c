namespace Operations;

/// <summary>
/// Stand-in for the project's hidden string table. Its real body is not part of this tree, so it
/// finds nothing and Localizer falls through to the catalog.
/// </summary>
internal static class A
{
    internal static string? fb(string languageCode, string key) => null;
}
