/*
 * Top-level export container whose lists all start empty.
 */
namespace TeldaNor.Core.Transfer;

/// <summary>
/// Portable snapshot of teams, scripts, settings, runtimes, and Docker images.
/// </summary>
public sealed class AppStateDocument
{
    public const string FormatName = "teldanor-app-state";
    public const int CurrentVersion = 1;

    /// <summary>
    /// Format and Version default to the constants, so a newly built document is already stamped
    /// and can be checked against FormatName and CurrentVersion when it is read back.
    /// </summary>
    public string Format { get; set; } = FormatName;

    public int Version { get; set; } = CurrentVersion;

    public DateTime ExportedAt { get; set; }

    public List<AppStateTeam> Teams { get; set; } = [];

    public List<AppStateScript> Scripts { get; set; } = [];

    public List<AppStateSetting> Settings { get; set; } = [];

    public List<AppStateRuntime> Runtimes { get; set; } = [];

    public List<AppStateDockerBaseImage> DockerBaseImages { get; set; } = [];

    public List<AppStateDockerDecoration> DockerDecorations { get; set; } = [];
}
