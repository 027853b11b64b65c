/*
 * Turns an arbitrary name into one file-name segment. Control characters, slashes and
 * platform-invalid characters become underscores, and an empty, "." or ".." result becomes
 * "document". Names ending in ".lbx" plus up to ten digits keep that suffix while their stem is
 * shortened and tagged with eight hex digits of its SHA-256 hash, so distinct long stems stay
 * distinct. Other long names are cut to 180 characters, keeping an extension of 20 characters or
 * fewer.
 */
using System.Security.Cryptography;
using System.Text;

namespace LockBox.Android;

/// <summary>Sanitizes one document path segment used when creating a SAF file.</summary>
internal static class SafDocumentName
{
    private const int MaximumLength = 180;
    private const int MaximumSplitPartDigits = 10;
    private const string ContainerExtension = ".lbx";

    public static string Sanitize(string name)
    {
        var invalid = Path.GetInvalidFileNameChars().ToHashSet();
        var value = new string(name.Select(character =>
            character < ' ' || character is '/' or '\\' || invalid.Contains(character) ? '_' : character).ToArray())
            .Trim();
        if (value is "" or "." or "..") return "document";
        if (TrySplitContainerName(value, out var stem, out var partDigits))
        {
            // 180 - 4 - 10 = 166 characters for the stem, so stem, ".lbx" and even ten part digits
            // never exceed 180.
            var maximumStemLength = MaximumLength - ContainerExtension.Length - MaximumSplitPartDigits;
            stem = TruncateWithStableHash(stem, maximumStemLength);
            return stem + ContainerExtension + partDigits;
        }
        if (value.Length <= MaximumLength) return value;
        // Keep a short extension when the name has to be shortened.
        var extension = Path.GetExtension(value);
        if (extension.Length > 20) extension = "";
        // For a 200-character name ending in ".txt", the first 176 characters are kept and ".txt"
        // is appended, giving 180.
        return KeepWhole(value, MaximumLength - extension.Length) + extension;
    }

    private static bool TrySplitContainerName(string name, out string stem, out string partDigits)
    {
        var marker = name.LastIndexOf(ContainerExtension, StringComparison.OrdinalIgnoreCase);
        // A marker at index 0 would leave an empty stem, so a name starting with ".lbx" is not
        // treated as a container.
        if (marker <= 0)
        {
            stem = "";
            partDigits = "";
            return false;
        }
        partDigits = name[(marker + ContainerExtension.Length)..];
        // The match is case-insensitive, and the text after the last ".lbx" must be empty or all
        // ASCII digits.
        if (partDigits.Length > MaximumSplitPartDigits || partDigits.Any(character => !char.IsAsciiDigit(character)))
        {
            stem = "";
            partDigits = "";
            return false;
        }
        stem = name[..marker];
        return true;
    }

    private static string TruncateWithStableHash(string value, int maximumLength)
    {
        if (value.Length <= maximumLength) return value;
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant()[..8];
        // With a limit of 166, 157 characters are kept, then "-" and eight hex digits, giving
        // exactly 166.
        return KeepWhole(value, maximumLength - hash.Length - 1) + "-" + hash;
    }

    // A cut between the two halves of a surrogate pair would leave an invalid string, so the pair goes whole.
    private static string KeepWhole(string value, int length) =>
        value[..(char.IsHighSurrogate(value[length - 1]) ? length - 1 : length)];
}
