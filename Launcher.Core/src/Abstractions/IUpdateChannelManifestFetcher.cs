/*
 * Fetches a signed manifest pair for an update channel into an install root and returns a
 * ChannelManifestFetchResult describing the outcome.
 */
using Launcher.Models;

namespace Launcher.Core.Abstractions;

/// <summary>
/// Downloads signed manifest / signature / payload into <paramref name="installRoot"/> via
/// <c>.updates\.part</c>, runs in-memory staging checks (sha, rev watermark, keyId/pin, optional
/// cross-check + pre-promotion), then calls trust store
/// <see cref="IManifestTrustStore.TryPromoteAsync"/> (same install-root verifier lock order).
/// </summary>
public interface IUpdateChannelManifestFetcher
{
    /// <summary>
    /// The outcome is reported through ChannelManifestFetchResult, so callers check it before
    /// relying on a newly promoted pair.
    /// </summary>
    Task<ChannelManifestFetchResult> TryFetchAndInstallRootPairAsync(
        string installRoot,
        UpdateChannelOptions options,
        CancellationToken cancellationToken = default);
}
