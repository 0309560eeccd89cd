/*
 * Holds one credential field's spec and its editable value for the editor, and picks the input box
 * from the spec's secret and multiline flags. Single-line secret fields switch between a masked
 * and a revealed box through ToggleRevealCommand. When a secret is already saved, the placeholder
 * becomes a hint that blank keeps it.
 */
using System.Reactive;
using TeldaNor.Core.Credentials;
using ReactiveUI;

namespace TeldaNor.Desktop.ViewModels;

/// <summary>
/// One provider credential field inside the credential editor.
/// </summary>
public sealed class CredentialFieldItem : ReactiveObject
{
    private string _value = string.Empty;
    private bool _isSecretRevealed;

    public CredentialFieldItem(CredentialFieldSpec spec, string value, bool hasSavedSecret)
    {
        Spec = spec;
        HasSavedSecret = hasSavedSecret;
        // Null is stored as empty, here and in the Value setter, so Value is never null.
        _value = value ?? string.Empty;
        ToggleRevealCommand = ReactiveCommand.Create(ToggleReveal);
    }

    public CredentialFieldSpec Spec { get; }

    public string Key => Spec.Key;

    public string Label => Spec.IsRequired ? Spec.Label + " *" : Spec.Label;

    public bool IsSecret => Spec.IsSecret;

    public bool IsMultiline => Spec.IsMultiline;

    /// <summary>
    /// Exactly one of the three box flags is true for any spec, and multiline takes precedence over
    /// secret.
    /// </summary>
    public bool ShowSecretBox => IsSecret && !IsMultiline;

    public bool ShowMultilineBox => IsMultiline;

    public bool ShowPlainBox => !IsSecret && !IsMultiline;

    public bool HasSavedSecret { get; }

    public string Placeholder => HasSavedSecret
        ? "Leave blank to keep the saved value"
        : Spec.Placeholder ?? string.Empty;

    public bool IsSecretRevealed
    {
        get => _isSecretRevealed;
        set
        {
            this.RaiseAndSetIfChanged(ref _isSecretRevealed, value);
            // The masked and revealed flags derive from this value, so their changes are raised
            // here.
            this.RaisePropertyChanged(nameof(ShowMaskedSecret));
            this.RaisePropertyChanged(nameof(ShowRevealedSecret));
        }
    }

    public bool ShowMaskedSecret => ShowSecretBox && !IsSecretRevealed;

    public bool ShowRevealedSecret => ShowSecretBox && IsSecretRevealed;

    public ReactiveCommand<Unit, Unit> ToggleRevealCommand { get; }

    public string Value
    {
        get => _value;
        set => this.RaiseAndSetIfChanged(ref _value, value ?? string.Empty);
    }

    private void ToggleReveal()
    {
        IsSecretRevealed = !IsSecretRevealed;
    }
}
