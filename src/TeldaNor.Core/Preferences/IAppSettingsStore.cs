namespace TeldaNor.Core.Preferences;

/// <summary>Simple key/value store for application preferences.</summary>
public interface IAppSettingsStore
{
    /// <summary>
    /// Returns null when the key has never been set.
    /// </summary>
    Task<string?> GetAsync(string key, CancellationToken cancellationToken = default);

    Task SetAsync(string key, string value, CancellationToken cancellationToken = default);
}
