using System.Text.Json.Serialization;

namespace TeldaNor.Core.Updates;

public sealed class AppUpdateManifest
{
    [JsonPropertyName("version")]
    public string Version { get; set; } = string.Empty;

    [JsonPropertyName("publishedAt")]
    public DateTimeOffset? PublishedAt { get; set; }

    /// <summary>
    /// Keys match case-insensitively, so "OSX-ARM64" still finds the "osx-arm64" entry; the reader
    /// fills this dictionary instead of replacing it with a case-sensitive one.
    /// </summary>
    [JsonPropertyName("files")]
    [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
    public Dictionary<string, AppUpdatePlatformFiles> Files { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// Installer paths or URLs for one platform; any of them may be null or blank.
/// </summary>
public sealed class AppUpdatePlatformFiles
{
    [JsonPropertyName("pkg")]
    public string? Pkg { get; set; }

    [JsonPropertyName("zip")]
    public string? Zip { get; set; }

    [JsonPropertyName("versionedPkg")]
    public string? VersionedPkg { get; set; }

    [JsonPropertyName("msi")]
    public string? Msi { get; set; }

    [JsonPropertyName("versionedMsi")]
    public string? VersionedMsi { get; set; }
}
