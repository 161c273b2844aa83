/*
 * The schema and policy check a trusted Manifest must pass before its files are checked:
 * clientVersion and generatedUtc present, and every file with a path that resolves under the
 * install root, a 64-hex-digit SHA-256, a size of 0 or more, and no path listed twice.
 */
using Launcher.Core.Abstractions;
using Launcher.Models;

namespace Launcher.Infrastructure.Manifest;

public sealed class ManifestValidator : IManifestValidator
{
    public ManifestValidationResult Validate(ClientManifest manifest, string installRoot)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        var errors = new List<string>();
        if (string.IsNullOrWhiteSpace(manifest.ClientVersion))
        {
            errors.Add("Manifest clientVersion is missing.");
        }

        if (string.IsNullOrWhiteSpace(manifest.GeneratedUtc))
        {
            errors.Add("Manifest generatedUtc is missing.");
        }

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in manifest.Files)
        {
            if (!ManifestPathSafety.TryResolveUnderRoot(installRoot, entry.Path, out _, out var reason))
            {
                errors.Add(reason ?? $"Manifest path '{entry.Path}' is not allowed.");
                continue;
            }

            var path = ManifestPathSafety.NormalizeManifestPath(entry.Path);
            if (!seen.Add(path))
            {
                errors.Add($"Manifest lists '{path}' more than once.");
            }

            if (entry.Sha256 is not { Length: 64 } || !entry.Sha256.All(Uri.IsHexDigit))
            {
                errors.Add($"Manifest sha256 of '{path}' is not 64 hex digits.");
            }

            if (entry.Size < 0)
            {
                errors.Add($"Manifest size of '{path}' is negative.");
            }
        }

        return new ManifestValidationResult { Errors = errors };
    }
}
