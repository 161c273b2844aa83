/*
 * Loads a manifest file through the authenticated path and returns a TrustedManifestLoadResult,
 * not the bare ClientManifest that IManifestLoader returns.
 */
using Launcher.Models;

namespace Launcher.Core.Abstractions;

/// <summary>
/// Performs the authenticated load:
///   • First bless: manifest.json is canonical source; build SignedManifestData; verify; regenerate
///     manifest.json (idempotent) and enrich legacy snapshot only.
///   • Steady state: manifest.signed.json + active manifest.generated.json; rev-compliance; sig verify.
///   • Fail-closed: legacy / sig-only debris / silent regenerate.
/// </summary>
public interface ITrustedManifestLoader
{
    /// <summary>
    /// Only the manifest path is taken, so the outcome is carried by the result type and callers
    /// should inspect it before using any manifest.
    /// </summary>
    Task<TrustedManifestLoadResult> LoadAuthenticatedAsync(
        string manifestFilePath,
        CancellationToken cancellationToken = default);
}
