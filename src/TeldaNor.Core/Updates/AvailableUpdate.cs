/*
 * Describes a found update: its version string, installer URL and file name, all of them required.
 */
namespace TeldaNor.Core.Updates;

public sealed class AvailableUpdate
{
    public required string Version { get; init; }

    public required string InstallerUrl { get; init; }

    public required string FileName { get; init; }
}
