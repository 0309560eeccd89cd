/*
 * Reports how many teams and scripts an import brought in.
 */
namespace TeldaNor.Core.Transfer;

public sealed class AppStateImportResult
{
    public int TeamCount { get; init; }

    public int ScriptCount { get; init; }
}
