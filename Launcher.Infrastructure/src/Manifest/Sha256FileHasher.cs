/*
 * Hashes a file with SHA-256, streamed and cancellable, and returns the digest as lowercase hex,
 * the form LocalManifestVerifier compares ordinally with the lowercased Manifest hash.
 */
using System.Security.Cryptography;
using Launcher.Core.Abstractions;

namespace Launcher.Infrastructure.Manifest;

public sealed class Sha256FileHasher : IFileHasher
{
    public async Task<string> ComputeSha256HexAsync(string absoluteFilePath, CancellationToken cancellationToken = default)
    {
        await using var stream = new FileStream(
            absoluteFilePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            bufferSize: 81920,
            FileOptions.SequentialScan | FileOptions.Asynchronous);
        var digest = await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false);
        return Convert.ToHexString(digest).ToLowerInvariant();
    }
}
