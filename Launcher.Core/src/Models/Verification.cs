/*
 * Results and progress of verifying the installed client files against the trusted Manifest, and
 * of the legacy presence check.
 */
namespace Launcher.Models;

/// <summary>Outcome of one verification run over an install root.</summary>
public sealed class ManifestVerificationResult
{
    public bool ManifestLoaded { get; init; }

    public bool ManifestValid { get; init; }

    public bool TrustOk { get; init; }

    public bool CanStart { get; init; }

    public bool WasCancelled { get; init; }

    public bool IsLabTrustFallback { get; init; }

    public string InstallRoot { get; init; } = string.Empty;

    public string? ManifestPath { get; init; }

    public string? ManifestVersion { get; init; }

    public string? ManifestChannel { get; init; }

    public int? TrustGeneration { get; init; }

    public string Summary { get; init; } = string.Empty;

    public string? TrustSummary { get; init; }

    public IReadOnlyList<string> ValidationErrors { get; init; } = Array.Empty<string>();

    public int TotalFiles { get; init; }

    public int ValidCount { get; init; }

    public int MissingCount { get; init; }

    public int ModifiedCount { get; init; }

    public int ErrorCount { get; init; }

    public IReadOnlyList<ManifestFileVerifyResult> Files { get; init; } = Array.Empty<ManifestFileVerifyResult>();
}

/// <summary>Progress of a verification run; Phase is trust, loading, hashing or done.</summary>
public sealed class ManifestVerificationProgress
{
    public string Phase { get; init; } = string.Empty;

    public int CheckedCount { get; init; }

    public int TotalCount { get; init; }

    public string? CurrentPath { get; init; }
}

public enum ManifestFileVerifyStatus
{
    Valid,
    Missing,
    Mismatch,
    Error,
}

/// <summary>Verification of one Manifest entry.</summary>
public sealed class ManifestFileVerifyResult
{
    public string Path { get; init; } = string.Empty;

    public ManifestFileVerifyStatus Status { get; init; }

    public string? Message { get; init; }

    public bool IsRequired { get; init; }

    public long ExpectedSize { get; init; }

    public long? ActualSize { get; init; }

    public string ExpectedSha256 { get; init; } = string.Empty;

    public string? ActualSha256 { get; init; }
}

/// <summary>Legacy presence check: is the client there at all.</summary>
public sealed class ClientIntegrityResult
{
    public bool IsReady { get; init; }

    public string Summary { get; init; } = string.Empty;
}
