/*
 * Installs the channel's manifest.json and manifest.json.sig into the install root after checking
 * them. TryFetchAndInstallRootPairAsync validates the base URL and checks its origin with the
 * trust store, then downloads both files and rejects redirect responses. It verifies the bytes in
 * memory, writes them to a staging folder under the update directory, and verifies the staged pair
 * again from disk. Only then does it copy both over the root copies. The staged files are deleted
 * whatever the outcome, and most expected problems come back as a failed result with a summary.
 */
using System.IO;
using System.Text;
using Launcher.Core.Abstractions;
using Launcher.Models;
using Microsoft.Extensions.Logging;
using System.Net.Http.Headers;

namespace Launcher.Infrastructure.Updates;

/// <summary>Downloads and verifies a signed channel pair before atomic staging install.</summary>
public sealed class UpdateChannelManifestFetcher : IUpdateChannelManifestFetcher
{
    private readonly HttpClient _http;
    private readonly ITrustStore _trustStore;
    private readonly IManifestAuthenticityVerifier _authenticity;
    private readonly ILogger<UpdateChannelManifestFetcher> _logger;

    public UpdateChannelManifestFetcher(
        HttpClient http,
        ITrustStore trustStore,
        IManifestAuthenticityVerifier authenticity,
        ILogger<UpdateChannelManifestFetcher> logger)
    {
        _http = http;
        _trustStore = trustStore;
        _authenticity = authenticity;
        _logger = logger;
    }

    public async Task<ChannelManifestFetchResult> TryFetchAndInstallRootPairAsync(
        string installRoot,
        UpdateChannelOptions options,
        CancellationToken cancellationToken = default)
    {
        // The trailing slash matters because a relative name replaces the last path segment
        // otherwise: a base ending in /ch/live resolves to /ch/manifest.json, while /ch/live/
        // gives /ch/live/manifest.json.
        if (string.IsNullOrWhiteSpace(options.BaseUrl) || !options.BaseUrl.EndsWith('/'))
        {
            return Fail("UpdateBaseUrl must be configured and end with '/'.");
        }

        if (!Uri.TryCreate(options.BaseUrl, UriKind.Absolute, out var baseUri))
        {
            return Fail("UpdateBaseUrl is not an absolute URI.");
        }

        if (!_trustStore.IsCdnOriginAllowed(baseUri, out var denyReason))
        {
            return Fail(denyReason ?? "CDN origin not allowed.");
        }

        // Both names resolve against the base, and the origin check confirms that scheme, host and
        // port stayed the same.
        var manifestUri = new Uri(baseUri, "manifest.json");
        var sigUri = new Uri(baseUri, "manifest.json.sig");
        if (!OriginsEqual(baseUri, manifestUri) || !OriginsEqual(baseUri, sigUri))
        {
            return Fail("Channel Manifest URLs escape UpdateBaseUrl origin.");
        }

        byte[] manifestBytes;
        string sigText;
        try
        {
            // The manifest and signature are fetched one after the other; any failure, including
            // cancellation, becomes a failed result.
            manifestBytes = await DownloadBytesAsync(manifestUri, cancellationToken).ConfigureAwait(false);
            var sigBytes = await DownloadBytesAsync(sigUri, cancellationToken).ConfigureAwait(false);
            // The signature is decoded as UTF-8 text and handed to the verifier as is.
            sigText = Encoding.UTF8.GetString(sigBytes);
        }
        catch (Exception ex)
        {
            return Fail($"Channel Manifest download failed: {ex.Message}");
        }

        // The bytes are checked before anything touches disk, so a rejected pair never reaches the
        // staging folder.
        var auth = _authenticity.VerifyBytes(manifestBytes, sigText);
        if (!auth.IsTrusted)
        {
            return Fail($"Channel Manifest rejected by TrustStore: {auth.Summary}");
        }

        // A pair accepted through the unsigned lab path still fails here, because the bootstrap
        // needs a signed pair.
        if (auth.UsedUnsignedLabPath)
        {
            return Fail("Channel bootstrap requires a signed Manifest pair.");
        }

        Directory.CreateDirectory(installRoot);
        var stagingDir = Path.Combine(installRoot, SafeFileApplier.UpdateDirectoryName, "channel-bootstrap");
        Directory.CreateDirectory(stagingDir);
        var stagingManifest = Path.Combine(stagingDir, "manifest.json");
        var stagingSig = stagingManifest + ".sig";

        try
        {
            await File.WriteAllBytesAsync(stagingManifest, manifestBytes, cancellationToken).ConfigureAwait(false);
            await File.WriteAllTextAsync(stagingSig, sigText, cancellationToken).ConfigureAwait(false);

            // Re-reads the staged pair from disk. Only the manifest path is passed, which is why
            // the signature is staged as that path plus .sig.
            var stagedAuth = await _authenticity.VerifyFilePairAsync(stagingManifest, cancellationToken).ConfigureAwait(false);
            if (!stagedAuth.IsTrusted)
            {
                return Fail($"Staged channel Manifest failed authenticity: {stagedAuth.Summary}");
            }

            var targetManifest = Path.Combine(installRoot, "manifest.json");
            var targetSig = targetManifest + ".sig";
            // Copies rather than moves, so the finally block can remove the staged files either
            // way. A failed copy is a failed result; a root pair left half-written by it is put
            // back from the active generation by the trust store's recovery.
            try
            {
                File.Copy(stagingManifest, targetManifest, overwrite: true);
                File.Copy(stagingSig, targetSig, overwrite: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return Fail($"Installing the channel Manifest pair failed: {ex.Message}");
            }

            _logger.LogInformation(
                "Installed channel Manifest pair into {Root} from {Base} keyId={KeyId}",
                installRoot,
                options.BaseUrl,
                auth.KeyId);

            return new ChannelManifestFetchResult
            {
                Success = true,
                WroteRootPair = true,
                Summary = $"Fetched and verified channel Manifest (keyId={auth.KeyId})."
            };
        }
        finally
        {
            // Runs on success, failure and exceptions alike, so no staged pair is left in the
            // channel-bootstrap folder.
            TryDelete(stagingManifest);
            TryDelete(stagingSig);
        }
    }

    private async Task<byte[]> DownloadBytesAsync(Uri uri, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        // No-cache asks caches along the way to revalidate, so a newly published manifest is not
        // hidden behind a cached copy.
        request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };

        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);

        // Redirect status codes 301, 302, 303, 307 and 308 become an error instead of being read
        // as content.
        if (response.StatusCode is System.Net.HttpStatusCode.MovedPermanently
            or System.Net.HttpStatusCode.Found
            or System.Net.HttpStatusCode.SeeOther
            or System.Net.HttpStatusCode.TemporaryRedirect
            or System.Net.HttpStatusCode.PermanentRedirect)
        {
            throw new InvalidOperationException($"Unexpected redirect from channel URL {uri}.");
        }

        // Other non-2xx codes throw with the status attached, and the caller turns that into a
        // failed result.
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"HTTP {(int)response.StatusCode} for {uri}", null, response.StatusCode);
        }

        // The whole body is buffered in memory and returned.
        return await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
    }

    private static ChannelManifestFetchResult Fail(string summary) => new()
    {
        Success = false,
        Summary = summary
    };

    /// <summary>
    /// Path and query are ignored, and only scheme, host (ignoring case) and port must match. Uri
    /// fills in default ports, so an implicit 443 equals an explicit one.
    /// </summary>
    internal static bool OriginsEqual(Uri a, Uri b)
    {
        return string.Equals(a.Scheme, b.Scheme, StringComparison.OrdinalIgnoreCase) &&
               string.Equals(a.Host, b.Host, StringComparison.OrdinalIgnoreCase) &&
               a.Port == b.Port;
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            /* best effort */
        }
    }
}
