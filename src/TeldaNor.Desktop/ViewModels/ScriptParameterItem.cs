/*
 * Holds one named script parameter for display and hides sensitive values until the user reveals
 * them. Exactly one of the three Show flags is true at a time: plain for non-sensitive parameters,
 * and masked or revealed for sensitive ones depending on IsRevealed.
 */
using System.Reactive;
using ReactiveUI;

namespace TeldaNor.Desktop.ViewModels;

public sealed class ScriptParameterItem : ReactiveObject
{
    private string _value;
    private bool _isRevealed;

    public ScriptParameterItem(string name, string value, bool isSensitive = false)
    {
        Name = name;
        IsSensitive = isSensitive;
        // A null value is stored as an empty string, here and in the setter, so Value never
        // returns null.
        _value = value ?? string.Empty;
        ToggleRevealCommand = ReactiveCommand.Create(ToggleReveal);
    }

    public string Name { get; }
    public bool IsSensitive { get; }
    public bool ShowPlainValue => !IsSensitive;
    public bool ShowMaskedValue => IsSensitive && !IsRevealed;
    public bool ShowRevealedValue => IsSensitive && IsRevealed;
    public ReactiveCommand<Unit, Unit> ToggleRevealCommand { get; }

    public bool IsRevealed
    {
        get => _isRevealed;
        set
        {
            this.RaiseAndSetIfChanged(ref _isRevealed, value);
            this.RaisePropertyChanged(nameof(ShowMaskedValue));
            this.RaisePropertyChanged(nameof(ShowRevealedValue));
        }
    }

    public string Value
    {
        get => _value;
        set => this.RaiseAndSetIfChanged(ref _value, value ?? string.Empty);
    }

    private void ToggleReveal() => IsRevealed = !IsRevealed;
}
