/*
 * Holds one exported setting as a string key and a string value.
 */
namespace TeldaNor.Core.Transfer;

public sealed class AppStateSetting
{
    public string Key { get; set; } = null!;

    public string Value { get; set; } = null!;
}
