/*
 * Checks a ClientManifest against an install root and returns a ManifestValidationResult
 * synchronously.
 */
using Launcher.Models;

namespace Launcher.Core.Abstractions;

public interface IManifestValidator
{
    ManifestValidationResult Validate(ClientManifest manifest, string installRoot);
}
