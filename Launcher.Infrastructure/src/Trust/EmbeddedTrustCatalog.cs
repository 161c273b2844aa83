/*
 * Holds the built-in Ed25519 public keys for the Lab and PublicRelease trust flavors, plus the
 * HTTPS host allowlist for PublicRelease downloads. Each key list is built once, during type
 * initialization. A list is empty unless its key decodes to exactly PublicKeySize bytes, so a
 * wrong-length key constant leaves that flavor with no trusted key.
 */
using Launcher.Models;

namespace Launcher.Infrastructure.Trust;

/// <summary>
/// Ed25519 public keys embedded per TrustStore flavor.
/// </summary>
public static class EmbeddedTrustCatalog
{
    /// <summary>Active Lab signing key id.</summary>
    public const string LabKeyId = "syvania-lab-2026-11b";

    /// <summary>Pre-rollover Lab key id.</summary>
    public const string RetiredLabKeyId = "syvania-lab-2026-11";

    /// <summary>Production signing key id.</summary>
    public const string ProductionKeyId = "syvania-production-2026";

    /// <summary>Lab Ed25519 public key (32 bytes).</summary>
    public static readonly byte[] LabPublicKey = Convert.FromHexString("1821a0ada2bf67144551dae8dac81117c3087c646e351e3d53b91d33f5730d29");

    public static bool HasActiveLabPublicKey => LabPublicKey.Length == Ed25519ManifestSignatureVerifier.PublicKeySize;

    /// <summary>
    /// Static initializers run in textual order, so each key field must stay declared above the
    /// list that reads it; otherwise the list would read a null array. Only the active Lab key is
    /// listed, so a signature carrying the retired id does not resolve to a key.
    /// </summary>
    public static IReadOnlyList<TrustPublicKeyEntry> LabKeys { get; } =
        LabPublicKey.Length == Ed25519ManifestSignatureVerifier.PublicKeySize
            ? new[]
            {
                new TrustPublicKeyEntry { KeyId = LabKeyId, Alg = "Ed25519", PublicKey = LabPublicKey },
            }
            : Array.Empty<TrustPublicKeyEntry>();

    /// <summary>
    /// The id is trimmed, then compared ordinally and case-sensitively with the retired Lab id. A
    /// null or blank id returns false.
    /// </summary>
    public static bool IsRetiredLabKeyId(string? keyId)
    {
        return !string.IsNullOrWhiteSpace(keyId)
               && string.Equals(keyId.Trim(), RetiredLabKeyId, StringComparison.Ordinal);
    }

    /// <summary>Production Ed25519 public key (32 bytes).</summary>
    public static readonly byte[] ProductionPublicKey = Convert.FromHexString("cfccc332cd320242bfebeddde7ab0a3ede1841a73feef29aaaa07d713fd2086d");

    public static bool HasActiveProductionPublicKey => ProductionPublicKey.Length == Ed25519ManifestSignatureVerifier.PublicKeySize;

    /// <summary>
    /// This uses the same length gate as LabKeys. The resulting list is the key set
    /// CreatePublicRelease trusts.
    /// </summary>
    public static IReadOnlyList<TrustPublicKeyEntry> PublicReleaseKeys { get; } =
        ProductionPublicKey.Length == Ed25519ManifestSignatureVerifier.PublicKeySize
            ? new[]
            {
                new TrustPublicKeyEntry
                {
                    KeyId = ProductionKeyId,
                    Alg = "Ed25519",
                    PublicKey = ProductionPublicKey,
                },
            }
            : Array.Empty<TrustPublicKeyEntry>();

    /// <summary>
    /// Hosts permitidos para CDN em build PublicRelease (custom domain).
    /// PublicRelease rejeita *.r2.dev; lista vazia bloqueia CDN em produção.
    /// </summary>
    public static IReadOnlyList<string> PublicReleaseCdnHosts { get; } = new[]
    {
        "updates.cdn.example",
    };
}
