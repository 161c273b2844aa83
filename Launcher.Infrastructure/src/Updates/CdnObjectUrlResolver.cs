/*
 * Gives the download URL of one Manifest file: the update channel's base URL plus the entry's
 * normalised Manifest path, each segment escaped. A base that is not an absolute URL ending in
 * '/', a URL that leaves the base's origin, or one the trust store's CDN policy refuses, is
 * refused with the reason.
 */
using Launcher.Core.Abstractions;
using Launcher.Infrastructure.Manifest;
using Launcher.Models;

namespace Launcher.Infrastructure.Updates;

public sealed class CdnObjectUrlResolver : ICdnObjectUrlResolver
{
    private readonly ITrustStore _trustStore;

    public CdnObjectUrlResolver(ITrustStore trustStore)
    {
        _trustStore = trustStore;
    }

    public bool TryResolve(
        ClientManifest manifest,
        ManifestFileEntry entry,
        UpdateChannelOptions options,
        out Uri? uri,
        out string? error)
    {
        uri = null;
        error = null;
        if (string.IsNullOrWhiteSpace(options.BaseUrl) || !options.BaseUrl.EndsWith('/') ||
            !Uri.TryCreate(options.BaseUrl, UriKind.Absolute, out var baseUri))
        {
            error = "UpdateBaseUrl must be an absolute URL ending with '/'.";
            return false;
        }

        // Example: base https://cdn/ch/ and path "data/Item 1.bmd" give https://cdn/ch/data/Item%201.bmd.
        var relative = string.Join('/', ManifestPathSafety.NormalizeManifestPath(entry.Path).Split('/').Select(Uri.EscapeDataString));
        var candidate = new Uri(baseUri, relative);
        if (!UpdateChannelManifestFetcher.OriginsEqual(baseUri, candidate))
        {
            error = $"Object URL for '{entry.Path}' leaves the update channel origin.";
            return false;
        }

        if (!_trustStore.IsCdnOriginAllowed(candidate, out var denyReason))
        {
            error = denyReason ?? "CDN origin not allowed.";
            return false;
        }

        uri = candidate;
        return true;
    }
}
