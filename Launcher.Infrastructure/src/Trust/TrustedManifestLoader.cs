/*
 * Loads a manifest for use by verifying its file pair, parsing the verified bytes and, when the
 * verifier took the unsigned lab path, admitting it only if its channel is listed in the trust
 * store's AllowUnsignedChannels. Every refusal returns Manifest null together with an authenticity
 * record explaining why.
 */
using System.Text;
using System.Text.Json;
using Launcher.Core.Abstractions;
using Launcher.Infrastructure.Manifest;
using Launcher.Models;
using Microsoft.Extensions.Logging;

namespace Launcher.Infrastructure.Trust;

/// <inheritdoc />
public sealed class TrustedManifestLoader : ITrustedManifestLoader
{
    private readonly IManifestAuthenticityVerifier _authenticity;
    private readonly ITrustStore _trustStore;
    private readonly ILogger<TrustedManifestLoader> _logger;

    public TrustedManifestLoader(
        IManifestAuthenticityVerifier authenticity,
        ITrustStore trustStore,
        ILogger<TrustedManifestLoader> logger)
    {
        _authenticity = authenticity;
        _trustStore = trustStore;
        _logger = logger;
    }

    public async Task<TrustedManifestLoadResult> LoadAuthenticatedAsync(
        string manifestFilePath,
        CancellationToken cancellationToken = default)
    {
        // Parsing works on the bytes the verifier returns rather than a second read of the file,
        // so the manifest that is parsed is the one that was checked.
        var auth = await _authenticity.VerifyFilePairAsync(manifestFilePath, cancellationToken).ConfigureAwait(false);
        if (!auth.IsTrusted || auth.ManifestUtf8Bytes is null)
        {
            _logger.LogWarning("Trusted Manifest load blocked: {Summary}", auth.Summary);
            return new TrustedManifestLoadResult { Authenticity = auth, Manifest = null };
        }

        try
        {
            var json = Encoding.UTF8.GetString(auth.ManifestUtf8Bytes);
            var parsed = JsonSerializer.Deserialize<ClientManifest>(json, ManifestJsonOptions.Create());
            if (parsed is null)
            {
                return FailAfterAuth(auth, "Manifest JSON deserialized to null after authenticity succeeded.");
            }

            // Unlike promotion, the unsigned lab path is not refused outright. Its trimmed channel
            // must match an allowed entry case-insensitively; for example, " Dev " matches an
            // allowed "dev".
            if (auth.UsedUnsignedLabPath)
            {
                var channel = parsed.Channel?.Trim() ?? string.Empty;
                var permitted = _trustStore.AllowUnsignedChannels.Any(
                    c => string.Equals(c, channel, StringComparison.OrdinalIgnoreCase));
                if (!permitted)
                {
                    _logger.LogWarning(
                        "Unsigned Manifest channel '{Channel}' not allowed by Lab TrustStore",
                        channel);
                    // Reported as UntrustedKey; KeyId and Algorithm from the verifier are not
                    // carried into this result.
                    return new TrustedManifestLoadResult
                    {
                        Authenticity = new ManifestAuthenticityResult
                        {
                            Status = ManifestAuthenticityStatus.UntrustedKey,
                            ManifestUtf8Bytes = auth.ManifestUtf8Bytes,
                            UsedUnsignedLabPath = true,
                            Summary = $"Unsigned Manifest channel '{channel}' is not permitted by Lab TrustStore AllowUnsignedChannels.",
                        },
                        Manifest = null,
                    };
                }
            }

            return new TrustedManifestLoadResult
            {
                Authenticity = auth,
                Manifest = parsed,
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Manifest JSON parse failed after authenticity OK");
            return FailAfterAuth(auth, "Manifest JSON parse failed after authenticity: " + ex.Message);
        }
    }

    /// <summary>
    /// Keeps the verifier's bytes, key id, algorithm and lab flag, but sets the status to
    /// UntrustedPayload. Callers therefore see that the bytes verified yet cannot be used.
    /// </summary>
    private static TrustedManifestLoadResult FailAfterAuth(
        ManifestAuthenticityResult auth,
        string summary)
        => new()
        {
            Authenticity = new ManifestAuthenticityResult
            {
                Status = ManifestAuthenticityStatus.UntrustedPayload,
                ManifestUtf8Bytes = auth.ManifestUtf8Bytes,
                KeyId = auth.KeyId,
                Algorithm = auth.Algorithm,
                UsedUnsignedLabPath = auth.UsedUnsignedLabPath,
                Summary = summary,
            },
            Manifest = null,
        };
}
