namespace TeldaNor.Core.Preferences;

/// <summary>
/// One stored preference; the key is the primary key, and a null value is kept as null.
/// </summary>
public class AppSetting
{
    public string Key { get; set; } = null!;

    public string? Value { get; set; }
}
