/*
 * Streams one object from an absolute URL into a destination file, making up to three attempts
 * when an error is judged transient. DownloadAsync runs the retry loop and tries to delete the
 * destination after every failed attempt, so an exception does not leave a partly written file
 * behind. DownloadOnceAsync sends a single GET, turns error status codes into HttpRequestException
 * with the status attached, and copies the body while reporting progress. IsTransient decides
 * which failures are retried. Size and hash are not enforced here; callers verify the finished
 * file.
 */
using System.Diagnostics;
using System.IO;
using Launcher.Core.Abstractions;
using Launcher.Models;
using Microsoft.Extensions.Logging;
using System.Net.Http;
using System.Net.Sockets;

namespace Launcher.Infrastructure.Updates;

/// <summary>
/// Streams a Manifest object to disk with a best-effort progress callback and bounded retries.
/// Does NOT compare SHA-256 for full files — caller owns post-stream verification.
/// </summary>
public sealed class ManifestObjectDownloader : IManifestObjectDownloader
{
    private readonly HttpClient _http;
    private readonly ILogger<ManifestObjectDownloader> _logger;

    public ManifestObjectDownloader(HttpClient http, ILogger<ManifestObjectDownloader> logger)
    {
        _http = http;
        _logger = logger;
    }

    /// <summary>
    /// Here expectedSize only feeds the progress total and a debug log, and a differing length is
    /// not rejected.
    /// </summary>
    public async Task DownloadAsync(
        Uri absoluteObjectUrl,
        string destinationPath,
        long? expectedSize,
        IProgress<ClientRepairProgress>? progress,
        string currentPath,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(absoluteObjectUrl);
        if (string.IsNullOrWhiteSpace(destinationPath))
        {
            throw new ArgumentException("Destination path is required.", nameof(destinationPath));
        }

        var directory = Path.GetDirectoryName(destinationPath);
        // A bare file name has no directory part, so nothing is created and the file is written
        // relative to the current directory.
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        Exception? last = null;
        for (var attempt = 1; attempt <= MaxAttempts; attempt++)
        {
            // Checked before each attempt, so a cancelled token never starts a new request.
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                await DownloadOnceAsync(absoluteObjectUrl, destinationPath, expectedSize, progress, currentPath, cancellationToken)
                    .ConfigureAwait(false);
                return;
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                TryDelete(destinationPath);
                throw;
            }
            catch (Exception ex) when (IsTransient(ex) && attempt < MaxAttempts)
            {
                last = ex;
                _logger.LogWarning(ex, "Transient download failure attempt {Attempt}/{Max} for {Url}",
                    attempt, MaxAttempts, absoluteObjectUrl);
                TryDelete(destinationPath);
                // Back-off grows linearly: 200 ms after attempt 1 and 400 ms after attempt 2, at
                // most 600 ms of waiting in total. The delay is cancellable.
                await Task.Delay(TimeSpan.FromMilliseconds(200 * attempt), cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                TryDelete(destinationPath);
                throw;
            }
        }

        TryDelete(destinationPath);
        throw last ?? new InvalidOperationException("Download failed.");
    }

    /// <summary>
    /// Counts total tries including the first, not retries.
    /// </summary>
    private const int MaxAttempts = 3;

    private async Task DownloadOnceAsync(
        Uri url,
        string destinationPath,
        long? expectedSize,
        IProgress<ClientRepairProgress>? progress,
        string currentPath,
        CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        // ResponseHeadersRead returns as soon as headers arrive, so the body is streamed to disk
        // rather than buffered in memory.
        using var response = await _http
            .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);

        // 401, 403 and 404 are thrown with their status so that IsTransient can classify them as
        // permanent.
        if (response.StatusCode is System.Net.HttpStatusCode.Unauthorized or
            System.Net.HttpStatusCode.Forbidden or
            System.Net.HttpStatusCode.NotFound)
        {
            throw new HttpRequestException($"HTTP {(int)response.StatusCode} for {url}", null, response.StatusCode);
        }

        // Any 5xx is thrown with its status so that IsTransient retries it.
        // EnsureSuccessStatusCode below covers the other non-2xx codes such as 408 and 429, and
        // also attaches the status.
        if ((int)response.StatusCode >= 500)
        {
            throw new HttpRequestException($"HTTP {(int)response.StatusCode} for {url}", null, response.StatusCode);
        }

        response.EnsureSuccessStatusCode();

        var contentLength = response.Content.Headers.ContentLength;
        // This is only logged; the caller's size check is what decides.
        if (expectedSize is > 0 && contentLength is > 0 && contentLength != expectedSize)
        {
            _logger.LogDebug(
                "Content-Length {Cl} differs from Manifest size {Size} for {Url}",
                contentLength, expectedSize, url);
        }

        // The progress total prefers the manifest size, then Content-Length, and is 0 when neither
        // is known; e.g. a null expectedSize with a Content-Length of 5000 reports 5000.
        var totalHint = expectedSize ?? contentLength ?? 0;
        var sw = Stopwatch.StartNew();
        long received = 0;

        await using var network = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        // FileMode.Create truncates whatever an earlier attempt left, and FileShare.None keeps
        // other openers out until the stream is closed.
        await using var file = new FileStream(
            destinationPath,
            FileMode.Create,
            FileAccess.Write,
            FileShare.None,
            bufferSize: 81920,
            options: FileOptions.SequentialScan | FileOptions.Asynchronous);

        var buffer = new byte[81920];
        int read;
        while ((read = await network.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken).ConfigureAwait(false)) > 0)
        {
            await file.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
            received += read;

            var elapsedSec = sw.Elapsed.TotalSeconds;
            // Average speed since the headers arrived, e.g. 4 MB after 2 s reports 2 MB/s. The
            // guard makes a zero elapsed time report 0.
            var bytesPerSecond = elapsedSec > 0 ? received / elapsedSec : 0;

            progress?.Report(new ClientRepairProgress
            {
                Phase = ClientRepairPhase.DownloadingFile,
                CurrentPath = currentPath,
                BytesReceived = received,
                BytesTotal = totalHint,
                BytesPerSecond = bytesPerSecond,
                Message = currentPath
            });
        }

        // Flushes buffered bytes with the token honoured before disposal closes the file.
        await file.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    private static bool IsTransient(Exception ex)
    {
        // Cancellation of any kind, including HttpClient timeouts, is never retried.
        if (ex is OperationCanceledException)
        {
            return false;
        }

        if (ex is HttpRequestException hre)
        {
            // Unauthorized / Forbidden / NotFound are permanent configuration or signing problems.
            if (hre.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden or System.Net.HttpStatusCode.NotFound)
            {
                return false;
            }

            if (hre.StatusCode is System.Net.HttpStatusCode.RequestTimeout or System.Net.HttpStatusCode.TooManyRequests)
            {
                return true;
            }

            if (hre.StatusCode is { } sc && (int)sc >= 500)
            {
                return true;
            }

            // A request failure without a status is retried only when a socket or I/O error caused
            // it, such as a dropped connection.
            return hre.InnerException is SocketException or IOException;
        }

        // Outside HTTP, raw I/O, socket and timeout errors are retried, e.g. an IOException while
        // reading the body stream.
        return ex is IOException or SocketException or TimeoutException;
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { /* ignore */ }
    }
}
