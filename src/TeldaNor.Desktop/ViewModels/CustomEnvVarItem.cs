using ReactiveUI;

namespace TeldaNor.Desktop.ViewModels;

/// <summary>
/// One custom environment variable: an editable name/value pair exposed as
/// reactive properties.
/// </summary>
public sealed class CustomEnvVarItem : ReactiveObject
{
    private string _name = string.Empty;
    private string _value = string.Empty;

    /// <summary>The variable name.</summary>
    public string Name
    {
        get => _name;
        // A null from a binding is stored as an empty string, so Name and Value are never null.
        set => this.RaiseAndSetIfChanged(ref _name, value ?? string.Empty);
    }

    /// <summary>The variable value.</summary>
    public string Value
    {
        get => _value;
        set => this.RaiseAndSetIfChanged(ref _value, value ?? string.Empty);
    }
}
