/*
 * Turns a Manifest file path into its normal form (forward slashes, trimmed) and resolves it to a
 * full path under an install root, refusing empty, rooted and escaping ("..") paths with a reason.
 * The verifier passes normalised paths, the file applier raw entry paths; both work.
 */
namespace Launcher.Infrastructure.Manifest;

public static class ManifestPathSafety
{
    /// <summary>Backslashes become '/', surrounding whitespace goes; e.g. " data\\a.bmd" gives "data/a.bmd".</summary>
    public static string NormalizeManifestPath(string path)
        => (path ?? string.Empty).Trim().Replace('\\', '/');

    /// <summary>
    /// True with the absolute path when <paramref name="path"/> names a file inside
    /// <paramref name="root"/>; false with the reason otherwise.
    /// </summary>
    public static bool TryResolveUnderRoot(string root, string path, out string fullPath, out string? reason)
    {
        fullPath = string.Empty;
        reason = null;
        var normalized = NormalizeManifestPath(path);
        if (normalized.Length == 0)
        {
            reason = "Manifest path is empty.";
            return false;
        }

        if (normalized.StartsWith('/') || normalized.Contains(':') || Path.IsPathRooted(normalized))
        {
            reason = $"Manifest path '{path}' is rooted.";
            return false;
        }

        if (normalized.Split('/').Any(segment => segment == ".."))
        {
            reason = $"Manifest path '{path}' escapes the install root.";
            return false;
        }

        var rootFull = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        var candidate = Path.GetFullPath(Path.Combine(rootFull, normalized.Replace('/', Path.DirectorySeparatorChar)));
        if (!candidate.StartsWith(rootFull + Path.DirectorySeparatorChar, StringComparison.Ordinal))
        {
            reason = $"Manifest path '{path}' does not resolve under the install root.";
            return false;
        }

        fullPath = candidate;
        return true;
    }
}
