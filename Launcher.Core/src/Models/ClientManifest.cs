/*
 * The client Manifest (manifest.json) as parsed with ManifestJsonOptions: channel, version,
 * generation time, start policy and the list of files with size, SHA-256 and tags.
 */
namespace Launcher.Models;

/// <summary>Signed list of the client files for one release.</summary>
public sealed class ClientManifest
{
    public string? Channel { get; init; }

    public string ClientVersion { get; init; } = string.Empty;

    /// <summary>Kept as the signed text; parsed only where timestamps are compared.</summary>
    public string GeneratedUtc { get; init; } = string.Empty;

    public ManifestPolicy Policy { get; init; } = new();

    public IReadOnlyList<ManifestFileEntry> Files { get; init; } = Array.Empty<ManifestFileEntry>();
}

/// <summary>Which files block START when they fail verification.</summary>
public sealed class ManifestPolicy
{
    /// <summary>Tags that make a file required; null means the single tag "required".</summary>
    public IReadOnlyList<string>? RequiredTags { get; init; }

    public bool BlockStartOnMismatch { get; init; } = true;
}

/// <summary>One client file, by path relative to the install root.</summary>
public sealed class ManifestFileEntry
{
    public string Path { get; init; } = string.Empty;

    public long Size { get; init; }

    public string Sha256 { get; init; } = string.Empty;

    public IReadOnlyList<string> Tags { get; init; } = Array.Empty<string>();
}
