/*
 * Compares an accepted watermark with a candidate's channel, client version, generatedUtc string
 * and manifest SHA-256, and returns a WatermarkCompareOutcome.
 */
using Launcher.Models;

namespace Launcher.Core.Abstractions;

public interface IWatermarkComparer
{
    WatermarkCompareOutcome Compare(
        AcceptedWatermark current,
        string channel,
        string clientVersion,
        string generatedUtc,
        string manifestSha256);
}
