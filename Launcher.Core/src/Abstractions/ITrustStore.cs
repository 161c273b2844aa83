using Launcher.Models;

namespace Launcher.Core.Abstractions;

/// <summary>
/// Flavor-aware trust posture provider. Returns embedded pubkeys.
/// </summary>
public interface ITrustStore
{
    /// <summary>Get embedded Ed25519 / RSA public key bytes (no PEM headers) for a given keyId.</summary>
    bool TryResolvePublicKey(string keyId, string alg, out byte[] publicKey, out string error);

    /// <summary>True if manifests must be signed for the running flavor.</summary>
    bool RequireSignedManifest { get; }

    /// <summary>Dev-only escape hatch: allow http:// CDN origins. Always false in Release flavor.</summary>
    bool AllowInsecureHttp { get; }

    /// <summary>Channels the running flavor allows to be unsigned (Dev).</summary>
    IReadOnlyList<string> AllowUnsignedChannels { get; }

    /// <summary>Embedded keyIds (for SignatureEnvelope keyId vs trust pair check).</summary>
    IReadOnlyList<string> KnownKeyIds { get; }

    /// <summary>Default scheme/host check for clientConfigUrl ⊆ updatesBaseUrl and active CDN origin.</summary>
    bool IsCdnOriginAllowed(Uri absoluteUri, out string error);

    /// <summary>Running flavor (constant, set at construction).</summary>
    UpdateTrustFlavor Flavor { get; }
}
