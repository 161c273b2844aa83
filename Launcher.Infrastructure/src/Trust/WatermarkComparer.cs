/*
 * Decides whether a candidate manifest may replace the currently accepted watermark. Blank fields,
 * or a hash that is not 64 characters after trimming, give InvalidInput. With no current
 * watermark, any valid candidate is accepted, and the same hash is reported as Duplicate.
 * Otherwise candidates are ordered by client version, and then by generated timestamp when
 * versions tie or cannot be parsed; only a strictly newer timestamp is accepted.
 */
using Launcher.Core.Abstractions;
using Launcher.Models;

namespace Launcher.Infrastructure.Trust;

public sealed class WatermarkComparer : IWatermarkComparer
{
    public WatermarkCompareOutcome Compare(
        AcceptedWatermark? current,
        string channel,
        string clientVersion,
        string generatedUtc,
        string manifestSha256)
    {
        if (string.IsNullOrWhiteSpace(clientVersion) ||
            string.IsNullOrWhiteSpace(generatedUtc) ||
            string.IsNullOrWhiteSpace(manifestSha256))
        {
            return WatermarkCompareOutcome.InvalidInput;
        }

        var shaNorm = manifestSha256.Trim().ToLowerInvariant();
        if (shaNorm.Length != 64)
            return WatermarkCompareOutcome.InvalidInput;

        if (current is null)
            return WatermarkCompareOutcome.Accepted;

        if (string.Equals(current.ManifestSha256.Trim(), shaNorm, StringComparison.OrdinalIgnoreCase))
            return WatermarkCompareOutcome.Duplicate;

        // If either version string fails to parse, ordering falls back to the generated timestamps
        // alone.
        if (!ClientVersionComparer.TryCompare(clientVersion, current.ClientVersion, out var cmp, out _))
        {
            if (!DateTimeOffset.TryParse(generatedUtc, out var newTs) ||
                !DateTimeOffset.TryParse(current.GeneratedUtc, out var currentTs))
                return WatermarkCompareOutcome.InvalidInput;

            return newTs > currentTs ? WatermarkCompareOutcome.Accepted : WatermarkCompareOutcome.Rollback;
        }

        if (cmp > 0)
            return WatermarkCompareOutcome.Accepted;
        if (cmp < 0)
            return WatermarkCompareOutcome.Rollback;

        if (!DateTimeOffset.TryParse(generatedUtc, out var newer) ||
            !DateTimeOffset.TryParse(current.GeneratedUtc, out var older))
            return WatermarkCompareOutcome.InvalidInput;

        // Equal timestamps count as Rollback: same version and same time but a different hash is
        // rejected.
        return newer > older ? WatermarkCompareOutcome.Accepted : WatermarkCompareOutcome.Rollback;
    }
}
