namespace TeldaNor.Desktop.Cloud;

/// <summary>
/// The outcome of one sync; Message is the line the Cloud page shows.
/// </summary>
public sealed class CloudCatalogSyncResult
{
    public bool Ran { get; init; }

    public int TeamCount { get; init; }

    public int ScriptCount { get; init; }

    public int RemovedTeamCount { get; init; }

    public string Message { get; init; } = string.Empty;

    /// <summary>
    /// Nothing ran because no session is signed in.
    /// </summary>
    public static CloudCatalogSyncResult Skipped() => new() { Message = "Sign in to sync with TeldaNor Cloud." };
}
