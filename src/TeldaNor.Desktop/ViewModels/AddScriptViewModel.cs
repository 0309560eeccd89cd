/*
 * Backs the form that creates a script. An optional draft prefills the fields, and the constructor
 * starts a catalog load that picks a team, a library and then a notebook. Each change of library
 * rebuilds the notebook list and picks a notebook in it. When the preference allows, the name's
 * extension is kept in step with ScriptType. The create command sends the request, broadcasts that
 * scripts changed and leaves the view.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using TeldaNor.Core.Catalog;
using TeldaNor.Core.Enums;
using TeldaNor.Core.Scripts;
using TeldaNor.Desktop.Catalog;
using TeldaNor.Desktop.Dialogs;
using TeldaNor.Desktop.MessageBuses;
using TeldaNor.Desktop.Navigation;
using TeldaNor.Desktop.Preferences;
using ReactiveUI;

namespace TeldaNor.Desktop.ViewModels;

public class AddScriptViewModel : ViewModelBase
{
    private readonly IScriptService _scriptService;
    private readonly ICatalogService _catalogService;
    private readonly CatalogSession _catalogSession;
    private readonly INavigationService _navigation;
    private readonly UiPreferences _preferences;
    private readonly NewScriptDraft? _draft;

    private string _name = string.Empty;
    private ScriptType _scriptType;
    private string _content = string.Empty;
    private LibraryTree? _selectedLibrary;
    private NotebookTree? _selectedNotebook;

    public string Name
    {
        get => _name;
        // A null value is stored as an empty string, so the extension helpers always receive a
        // string.
        set => this.RaiseAndSetIfChanged(ref _name, value ?? string.Empty);
    }

    public string? Description { get; set; }

    public ScriptType[] ScriptTypes { get; } = Enum.GetValues<ScriptType>();

    public ScriptType ScriptType
    {
        get => _scriptType;
        set
        {
            // Setting the same type again returns here, so the name is not rewritten.
            if (_scriptType == value)
                return;

            this.RaiseAndSetIfChanged(ref _scriptType, value);
            // After a real type change, Name gets that type's extension if the preference is on.
            ApplyAutoExtensionToName();
        }
    }

    public string? TagsText { get; set; }

    public string Content
    {
        get => _content;
        set => this.RaiseAndSetIfChanged(ref _content, value ?? string.Empty);
    }

    public string? ParametersJson { get; set; }

    public ObservableCollection<LibraryTree> Libraries { get; } = [];

    public LibraryTree? SelectedLibrary
    {
        get => _selectedLibrary;
        set
        {
            // Reassigning the same library instance does not rebuild Notebooks or pick a notebook
            // again.
            if (ReferenceEquals(_selectedLibrary, value))
                return;

            this.RaiseAndSetIfChanged(ref _selectedLibrary, value);
            PopulateNotebooks();
        }
    }

    public ObservableCollection<NotebookTree> Notebooks { get; } = [];

    public NotebookTree? SelectedNotebook
    {
        get => _selectedNotebook;
        set => this.RaiseAndSetIfChanged(ref _selectedNotebook, value);
    }

    public ICommand CreateScriptCommand { get; }

    public AddScriptViewModel(
        IScriptService scriptService,
        ICatalogService catalogService,
        CatalogSession catalogSession,
        INavigationService navigation,
        UiPreferences preferences,
        NewScriptDraft? draft = null)
    {
        _scriptService = scriptService;
        _catalogService = catalogService;
        _catalogSession = catalogSession;
        _navigation = navigation;
        _preferences = preferences;
        _draft = draft;

        // The draft is applied before the catalog load starts, so the form shows its values at
        // once.
        if (draft is not null)
            ApplyDraft(draft);

        CreateScriptCommand = ReactiveCommand.CreateFromTask(CreateScriptAsync);
        // Fire-and-forget: the constructor does not wait, so Libraries starts empty; an error from
        // the load is shown in a message box.
        _ = ObserveAsync(LoadCatalogAsync(), ex => _ = MessageBox.ShowAsync("Could not load the catalog", ex.Message));
    }

    /// <summary>
    /// If the name's extension names a type, assigning that type updates the name through the
    /// ScriptType setter. If the detected type is already selected, the setter returns early and
    /// nothing else happens. With no match, the name gets the current type's extension instead.
    /// </summary>
    public void InferTypeFromName()
    {
        if (ScriptTypeFromFileName.TryDetect(Name, out var detected))
        {
            ScriptType = detected;
            return;
        }

        ApplyAutoExtensionToName();
    }

    private void ApplyAutoExtensionToName()
    {
        if (!_preferences.AutoAppendScriptExtension)
            return;

        Name = ScriptTempFile.EnsureExtension(Name, ScriptType);
    }

    private void ApplyDraft(NewScriptDraft draft)
    {
        Name = draft.Name;
        Description = draft.Description;
        // Tags are joined with ", " to match CreateScriptAsync, which splits on commas and trims.
        // For example, ["sql", "daily"] gives "sql, daily" and is read back as the same two tags.
        TagsText = draft.Tags.Count == 0 ? null : string.Join(", ", draft.Tags);
        // Set after Name, so the draft's name also gets the type's extension when the preference
        // is on.
        ScriptType = draft.ScriptType;
        Content = draft.Content;
        ParametersJson = draft.ParametersJson;
    }

    private async Task LoadCatalogAsync()
    {
        var tree = await _catalogService.ListTreeAsync();
        var team = FindTeam(tree);

        Libraries.Clear();
        if (team is null)
        {
            // Setting null rebuilds Notebooks to empty, but only if a library was selected before.
            SelectedLibrary = null;
            return;
        }

        foreach (var library in team.Libraries)
            Libraries.Add(library);

        // Libraries are chosen in this order: the draft's library or notebook, the session's
        // library, the default library, then the first one. An empty team yields null and so no
        // notebook.
        SelectedLibrary = FindLibrary()
            ?? Libraries.FirstOrDefault(item => item.Id == _catalogSession.LibraryId)
            ?? Libraries.FirstOrDefault(item => item.IsDefault)
            ?? Libraries.FirstOrDefault();
    }

    /// <summary>
    /// Picks the team named by the draft's team, library or notebook id, in that order. A draft id
    /// that matches nothing falls through to the next rule. After that come the session team, the
    /// default team and the first team, so the result is null only for an empty tree.
    /// </summary>
    private TeamTree? FindTeam(IReadOnlyList<TeamTree> tree)
    {
        if (_draft?.TeamId is { } teamId)
        {
            var byTeam = tree.FirstOrDefault(item => item.Id == teamId);
            if (byTeam is not null)
                return byTeam;
        }

        if (_draft?.LibraryId is { } libraryId)
        {
            var byLibrary = tree.FirstOrDefault(item =>
                item.Libraries.Any(library => library.Id == libraryId));
            if (byLibrary is not null)
                return byLibrary;
        }

        if (_draft?.NotebookId is { } notebookId)
        {
            var byNotebook = tree.FirstOrDefault(item =>
                item.Libraries.Any(library =>
                    library.Notebooks.Any(notebook => notebook.Id == notebookId)));
            if (byNotebook is not null)
                return byNotebook;
        }

        return tree.FirstOrDefault(item => item.Id == _catalogSession.TeamId)
            ?? tree.FirstOrDefault(item => item.IsDefault)
            ?? tree.FirstOrDefault();
    }

    private LibraryTree? FindLibrary()
    {
        if (_draft?.LibraryId is { } libraryId)
        {
            var byLibrary = Libraries.FirstOrDefault(item => item.Id == libraryId);
            if (byLibrary is not null)
                return byLibrary;
        }

        if (_draft?.NotebookId is { } notebookId)
        {
            // A notebook id that matches no library gives null, and LoadCatalogAsync then falls
            // back to the session library.
            return Libraries.FirstOrDefault(item =>
                item.Notebooks.Any(notebook => notebook.Id == notebookId));
        }

        return null;
    }

    private void PopulateNotebooks()
    {
        // Captured before the list is rebuilt. A draft notebook id outranks the current selection,
        // so every library change looks for the draft's notebook first.
        Guid? preferredNotebookId = _draft?.NotebookId ?? SelectedNotebook?.Id ?? _catalogSession.NotebookId;
        Notebooks.Clear();

        if (SelectedLibrary is null)
        {
            SelectedNotebook = null;
            return;
        }

        foreach (var notebook in SelectedLibrary.Notebooks)
            Notebooks.Add(notebook);

        SelectedNotebook = Notebooks.FirstOrDefault(item => item.Id == preferredNotebookId)
            ?? Notebooks.FirstOrDefault(item => item.IsDefault)
            ?? Notebooks.FirstOrDefault();
    }

    private async Task CreateScriptAsync()
    {
        // Blank text gives no tags. Otherwise "sql, daily" becomes ["sql", "daily"].
        var tags = string.IsNullOrWhiteSpace(TagsText)
            ? []
            : TagsText!.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(tag => tag.Trim()).ToList();

        try
        {
            // Runs again here, so a name edited after the type was chosen still gets its extension
            // in the request.
            ApplyAutoExtensionToName();

            var script = await _scriptService.CreateAsync(new NewScriptRequest
            {
                Name = Name,
                Description = Description,
                Content = Content,
                Tags = tags,
                ScriptType = ScriptType,
                ParametersJson = ParametersJson,
                NotebookId = SelectedNotebook?.Id
            });

            // Sent before navigating, so other views can refresh their script lists.
            MessageBus.Current.SendMessage(new ScriptsChangedMessage());
            LeaveCreateView(script.Id);
            await MessageBox.ShowAsync("Script created", $"\"{script.Name}\" was created.");
        }
        catch (Exception ex)
        {
            // Failures from the request or from navigation land here. If CreateAsync throws, the
            // view stays open with its input.
            await MessageBox.ShowAsync("Could not create script", ex.Message);
        }
    }

    /// <summary>
    /// Returns to the previous view when there is one, and otherwise opens the editor for the new
    /// script.
    /// </summary>
    private void LeaveCreateView(Guid scriptId)
    {
        if (_navigation.CanGoBack)
        {
            _navigation.GoBack();
            return;
        }

        _navigation.NavigateToEditScript(scriptId);
    }
}
