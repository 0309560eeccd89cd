using System;
using System.Collections.Generic;
using TeldaNor.Core.Catalog;
using ReactiveUI;

namespace TeldaNor.Desktop.ViewModels;

/// <summary>
/// One breadcrumb segment for the panel header. A kind equal to the name
/// is hidden (no "Notebook / Notebook").
/// </summary>
public sealed class CatalogBreadcrumb
{
    public required string Label { get; init; }

    /// <summary>
    /// Empty means no kind label is shown at all.
    /// </summary>
    public string Kind { get; init; } = string.Empty;

    /// <summary>
    /// Compared ignoring case, so a kind "notebook" still hides beside a label "Notebook".
    /// </summary>
    public bool ShowKind =>
        Kind.Length > 0 && !string.Equals(Kind, Label, StringComparison.OrdinalIgnoreCase);

    public System.Windows.Input.ICommand? NavigateCommand { get; init; }

    public bool IsCurrent { get; init; }

    public bool ShowSeparator { get; init; }
}

/// <summary>
/// One folder/notebook card with a default view and a rename-in-place view.
/// </summary>
public sealed class CatalogFolderItem : ViewModelBase
{
    private string _name = string.Empty;
    private string _draftName = string.Empty;
    private string? _error;
    private bool _isEditing;

    public Guid Id { get; init; }

    /// <summary>
    /// Team, Library, or Notebook for this card. Used to label the rename placeholder so
    /// each card reads the correct noun (team name, library name, notebook name).
    /// </summary>
    public CatalogItemKind ItemKind { get; init; }

    /// <summary>
    /// Team scope for this card, if any.
    /// </summary>
    public Guid? TeamId { get; init; }

    /// <summary>
    /// Containing library for this card, if any.
    /// </summary>
    public Guid? LibraryId { get; init; }

    /// <summary>
    /// One-line description of how many notebooks/libraries this card holds.
    /// </summary>
    public required string Summary { get; init; }

    /// <summary>
    /// Library choices for the card's library picker.
    /// </summary>
    public IReadOnlyList<LibraryTree> Libraries { get; init; } = [];

    /// <summary>
    /// Draft cards are not yet saved; only they can show the library picker.
    /// </summary>
    public bool IsDraft { get; init; }

    /// <summary>
    /// Whether this card offers the Delete action.
    /// </summary>
    public bool CanDelete { get; init; } = true;

    public string Name
    {
        get => _name;
        set => this.RaiseAndSetIfChanged(ref _name, value);
    }

    public string DraftName
    {
        get => _draftName;
        set => this.RaiseAndSetIfChanged(ref _draftName, value);
    }

    public string? Error
    {
        get => _error;
        // HasError is derived, so it is raised on every set to keep the error text and its
        // visibility in step.
        set
        {
            this.RaiseAndSetIfChanged(ref _error, value);
            this.RaisePropertyChanged(nameof(HasError));
        }
    }

    public bool HasError => !string.IsNullOrWhiteSpace(Error);

    public bool IsEditing
    {
        get => _isEditing;
        set
        {
            this.RaiseAndSetIfChanged(ref _isEditing, value);
            this.RaisePropertyChanged(nameof(ShowDefault));
        }
    }

    public bool ShowDefault => !IsEditing;

    /// <summary>
    /// Whether to show the library picker: only draft cards for Notebook with more than
    /// one available library to pick from.
    /// </summary>
    public bool ShowLibraryPicker =>
        IsDraft && ItemKind == CatalogItemKind.Notebook && Libraries.Count > 1;

    private LibraryTree? _selectedLibrary;

    public LibraryTree? SelectedLibrary
    {
        get => _selectedLibrary;
        set => this.RaiseAndSetIfChanged(ref _selectedLibrary, value);
    }

    /// <summary>
    /// Any kind other than Team or Library falls back to the notebook wording.
    /// </summary>
    public string NamePlaceholder => ItemKind switch
    {
        CatalogItemKind.Team => "Team name",
        CatalogItemKind.Library => "Library name",
        _ => "Notebook name",
    };

    public System.Windows.Input.ICommand? OpenCommand { get; set; }

    public System.Windows.Input.ICommand? BeginRenameCommand { get; set; }

    public System.Windows.Input.ICommand? CommitCommand { get; set; }

    public System.Windows.Input.ICommand? CancelCommand { get; set; }

    public System.Windows.Input.ICommand? RequestDeleteCommand { get; set; }
}
