/*
 * Checks the installed client files under an install root and returns a
 * ManifestVerificationResult, with optional progress and cancellation.
 */
using Launcher.Models;

namespace Launcher.Core.Abstractions;

public interface ILocalManifestVerifier
{
    /// <summary>
    /// forceFullHash and forceHashPaths come after cancellationToken, so a caller that sets either
    /// must name it or pass a token first.
    /// </summary>
    Task<ManifestVerificationResult> VerifyAsync(
        string installRoot,
        IProgress<ManifestVerificationProgress>? progress = null,
        CancellationToken cancellationToken = default,
        bool forceFullHash = false,
        IReadOnlySet<string>? forceHashPaths = null);
}
