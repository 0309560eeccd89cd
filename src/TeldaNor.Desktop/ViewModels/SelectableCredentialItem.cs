using TeldaNor.Core.Credentials;
using ReactiveUI;

namespace TeldaNor.Desktop.ViewModels;

/// <summary>
/// A saved credential offered in the run options with a check box; the checked ones are injected
/// into the run's environment by their ids.
/// </summary>
public sealed class SelectableCredentialItem : ReactiveObject
{
    private bool _isSelected;

    public SelectableCredentialItem(CloudCredentialOverview credential)
    {
        Id = credential.Id;
        Name = credential.Name;
    }

    public Guid Id { get; }

    public string Name { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set => this.RaiseAndSetIfChanged(ref _isSelected, value);
    }
}
