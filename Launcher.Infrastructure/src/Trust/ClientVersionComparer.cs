/*
 * Compares two client version strings of the form MAJOR.MINOR.PATCH with an optional hyphenated
 * prerelease tag. TryCompare parses both sides through TryParse. Only if both parse does it order
 * them with ParsedVersion.CompareTo. Otherwise it returns false with the first parse failure's
 * message, and result stays 0.
 */
using System.Text.RegularExpressions;

namespace Launcher.Infrastructure.Trust;

/// <summary>SemVer-lite comparison: MAJOR.MINOR.PATCH[-prerelease], ordinal prerelease tie-break.</summary>
internal static class ClientVersionComparer
{
    /// <summary>
    /// The pattern is anchored at both ends, so any extra text fails. The three components are
    /// digits only, and the prerelease tag may contain letters, digits, dots and hyphens.
    /// </summary>
    private static readonly Regex SemVerLike = new(
        @"^(?<maj>\d+)\.(?<min>\d+)\.(?<pat>\d+)(?:-(?<pre>[0-9A-Za-z\.-]+))?$",
        RegexOptions.CultureInvariant | RegexOptions.Compiled);

    public static bool TryCompare(string left, string right, out int result, out string? error)
    {
        result = 0;
        error = null;
        if (!TryParse(left, out var a, out error)) return false;
        if (!TryParse(right, out var b, out error)) return false;
        result = a.CompareTo(b);
        return true;
    }

    private static bool TryParse(string value, out ParsedVersion version, out string? error)
    {
        version = default;
        error = null;
        if (string.IsNullOrWhiteSpace(value))
        {
            error = "clientVersion is empty.";
            return false;
        }

        // Surrounding whitespace is trimmed before matching, but the error message quotes the
        // untrimmed input.
        var match = SemVerLike.Match(value.Trim());
        if (!match.Success)
        {
            error = $"clientVersion '{value}' is not SemVer-like MAJOR.MINOR.PATCH[-pre].";
            return false;
        }

        version = new ParsedVersion(
            int.Parse(match.Groups["maj"].Value),
            int.Parse(match.Groups["min"].Value),
            int.Parse(match.Groups["pat"].Value),
            match.Groups["pre"].Success ? match.Groups["pre"].Value : null);
        return true;
    }

    private readonly record struct ParsedVersion(int Major, int Minor, int Patch, string? Pre) : IComparable<ParsedVersion>
    {
        public int CompareTo(ParsedVersion other)
        {
            var c = Major.CompareTo(other.Major);
            if (c != 0) return c;
            c = Minor.CompareTo(other.Minor);
            if (c != 0) return c;
            c = Patch.CompareTo(other.Patch);
            if (c != 0) return c;

            // Example: 1.2.3 against 1.2.3-beta gives 1, because a release outranks any prerelease
            // of the same triple. Two prereleases compare ordinally, so 'beta.10' sorts before
            // 'beta.2' because '1' is below '2'.
            if (Pre is null && other.Pre is null) return 0;
            if (Pre is null) return 1; // release > prerelease
            if (other.Pre is null) return -1;
            return string.CompareOrdinal(Pre, other.Pre);
        }
    }
}
