/*
 * Signed-manifest trust: the trust flavor, embedded public keys, the signature envelope
 * (manifest.json.sig), signature and authenticity results, the rollback watermark, the trust
 * store's promote and recovery results, and the trusted snapshot that verification works from.
 */
using System.Text.Json.Serialization;

namespace Launcher.Models;

public enum UpdateTrustFlavor
{
    Lab,
    PublicRelease,
}

/// <summary>One trusted public key.</summary>
public sealed record TrustPublicKeyEntry
{
    public string KeyId { get; init; } = string.Empty;

    public string Alg { get; init; } = string.Empty;

    public byte[] PublicKey { get; init; } = Array.Empty<byte>();
}

/// <summary>manifest.json.sig: <c>{"alg":"Ed25519","keyId":"…","sig":"&lt;Base64&gt;"}</c>.</summary>
public sealed class ManifestSignatureEnvelope
{
    [JsonPropertyName("alg")]
    public string Alg { get; init; } = string.Empty;

    [JsonPropertyName("keyId")]
    public string KeyId { get; init; } = string.Empty;

    [JsonPropertyName("sig")]
    public string Sig { get; init; } = string.Empty;
}

public enum ManifestSignatureStatus
{
    Valid,
    MalformedEnvelope,
    UnsupportedAlgorithm,
    UnknownKeyId,
    MalformedTrustedKey,
    Missing,
    VerificationFailed,
    Error,
}

/// <summary>Outcome of the cryptographic check alone.</summary>
public sealed class ManifestSignatureVerificationResult
{
    public ManifestSignatureStatus Status { get; init; }

    public string? KeyId { get; init; }

    public string? Algorithm { get; init; }

    public string Summary { get; init; } = string.Empty;

    public bool IsValid => Status == ManifestSignatureStatus.Valid;
}

public enum ManifestAuthenticityStatus
{
    Valid,
    ManifestMissing,
    MissingSignature,
    MalformedEnvelope,
    UnsupportedAlgorithm,
    UnknownTrustKey,
    UntrustedKey,
    UntrustedPayload,
    SignatureMismatch,
    Error,
}

/// <summary>Outcome of pairing a Manifest with its envelope under the trust policy.</summary>
public sealed class ManifestAuthenticityResult
{
    public ManifestAuthenticityStatus Status { get; init; }

    /// <summary>The exact bytes that were checked; null when the Manifest could not be read.</summary>
    public byte[]? ManifestUtf8Bytes { get; init; }

    public string? KeyId { get; init; }

    public string? Algorithm { get; init; }

    public bool UsedUnsignedLabPath { get; init; }

    public string Summary { get; init; } = string.Empty;

    public bool IsTrusted => Status == ManifestAuthenticityStatus.Valid;
}

/// <summary>The newest accepted Manifest, kept to refuse rollbacks (accepted-watermark.json).</summary>
public sealed class AcceptedWatermark
{
    public string Channel { get; init; } = string.Empty;

    public string ClientVersion { get; init; } = string.Empty;

    public string GeneratedUtc { get; init; } = string.Empty;

    public string ManifestSha256 { get; init; } = string.Empty;

    public int Generation { get; init; }
}

/// <summary>Candidate against the accepted watermark.</summary>
public enum WatermarkCompareOutcome
{
    Accepted,
    Duplicate,
    Rollback,
    InvalidInput,
}

public enum ManifestTrustStoreStatus
{
    Ok,
    AlreadyCurrent,
    RecoveredWatermark,
    RefusedNoAccept,
    RefusedRollback,
    RefusedUnparseable,
    InternalError,
}

/// <summary>Outcome of promoting a Manifest pair into a new trusted generation.</summary>
public sealed class ManifestTrustPromoteResult
{
    public ManifestTrustStoreStatus Status { get; init; }

    public int? ActiveGeneration { get; init; }

    public AcceptedWatermark? Watermark { get; init; }

    public string Summary { get; init; } = string.Empty;

    /// <summary>A new generation, or the same Manifest already current.</summary>
    public bool Success => Status is ManifestTrustStoreStatus.Ok or ManifestTrustStoreStatus.AlreadyCurrent;
}

/// <summary>Outcome of settling the trust folder on a usable active generation.</summary>
public sealed class ManifestTrustRecoveryResult
{
    public ManifestTrustStoreStatus Status { get; init; }

    public int? ActiveGeneration { get; init; }

    public AcceptedWatermark? Watermark { get; init; }

    public bool MirrorsRestored { get; init; }

    public string Summary { get; init; } = string.Empty;

    public bool Success => Status is ManifestTrustStoreStatus.Ok or ManifestTrustStoreStatus.RecoveredWatermark;
}

/// <summary>A verified, parsed and validated Manifest with the identity of the file it came from.</summary>
public sealed class TrustedManifestSnapshot
{
    public required ClientManifest Manifest { get; init; }

    public string InstallRoot { get; init; } = string.Empty;

    public string ManifestFilePath { get; init; } = string.Empty;

    public string ManifestSha256 { get; init; } = string.Empty;

    /// <summary>Null for the Lab unsigned root fallback.</summary>
    public int? Generation { get; init; }

    public long ManifestByteLength { get; init; }

    public long ManifestLastWriteUtcTicks { get; init; }

    public bool IsLabRootFallback { get; init; }

    public AcceptedWatermark? Watermark { get; init; }

    public string Summary { get; init; } = string.Empty;
}

/// <summary>Outcome of resolving the trusted snapshot for an install root.</summary>
public sealed class TrustedManifestResolveResult
{
    public TrustedManifestSnapshot? Snapshot { get; init; }

    public string Summary { get; init; } = string.Empty;

    public IReadOnlyList<string> Errors { get; init; } = Array.Empty<string>();

    public bool Success => Snapshot is not null;
}
