/*
 * Holds the outcome of an update check; a null Update means the app is up to date.
 */
namespace TeldaNor.Core.Updates;

public sealed class AppUpdateCheckResult
{
    public AvailableUpdate? Update { get; init; }

    public bool IsUpToDate => Update == null;
}
