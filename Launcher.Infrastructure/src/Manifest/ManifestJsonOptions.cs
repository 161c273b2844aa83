/*
 * The JSON options every reader of manifest.json uses: camelCase names, read case-insensitively.
 */
using System.Text.Json;

namespace Launcher.Infrastructure.Manifest;

public static class ManifestJsonOptions
{
    /// <summary>A new options instance, so callers cannot change each other's settings.</summary>
    public static JsonSerializerOptions Create() => new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };
}
