using System.Collections.ObjectModel;
using System.Reactive;
using TeldaNor.Core.Credentials;
using TeldaNor.Core.Enums;
using TeldaNor.Desktop.Notifications;
using ReactiveUI;

namespace TeldaNor.Desktop.ViewModels;

/// <summary>
/// Backs the Credentials page: a list of saved cloud credentials and a small editor
/// for adding, editing, or deleting one. The form's fields are rebuilt from the
/// selected provider's schema, so switching providers swaps which secrets it asks for.
/// </summary>
public sealed class CredentialsViewModel : ViewModelBase
{
    private readonly ICloudCredentialService _credentials;
    private readonly IToastService _toasts;

    /// <summary>The credential being edited, or <see langword="null"/> when adding one.</summary>
    private Guid? _editingId;

    private bool _isEditing;
    private bool _isBusy;
    private string _editorTitle = "New credential";
    private string _name = string.Empty;
    private CloudProvider _selectedProvider;
    private string _statusMessage = string.Empty;
    private bool _isError;

    /// <summary>Saved credentials, shown as cards.</summary>
    public ObservableCollection<CredentialItem> Credentials { get; } = [];

    /// <summary>Whether any credentials are saved. Drives the list/empty-state split.</summary>
    public bool HasCredentials => Credentials.Count > 0;

    /// <summary>Whether no credentials are saved. Drives the empty state.</summary>
    public bool HasNoCredentials => Credentials.Count == 0;

    /// <summary>The secret/metadata fields for the selected provider.</summary>
    public ObservableCollection<CredentialFieldItem> Fields { get; } = [];

    /// <summary>Cloud providers for the Provider dropdown.</summary>
    public IReadOnlyList<CloudProviderOption> Providers { get; } = CloudCredentialSchemas.Providers
        .Select(provider => new CloudProviderOption(provider))
        .ToArray();

    /// <summary>True while the editor (rather than the list) is showing.</summary>
    public bool IsEditing
    {
        get => _isEditing;
        private set
        {
            this.RaiseAndSetIfChanged(ref _isEditing, value);
            // ShowList is computed from IsEditing, so the list/editor swap only reaches the view
            // if this extra notification is raised on every change.
            this.RaisePropertyChanged(nameof(ShowList));
        }
    }

    /// <summary>True while the list should show — the inverse of <see cref="IsEditing"/>.</summary>
    public bool ShowList => !IsEditing;

    /// <summary>True while a save is in progress.</summary>
    public bool IsBusy { get => _isBusy; private set => this.RaiseAndSetIfChanged(ref _isBusy, value); }

    /// <summary>"New credential" or "Edit &lt;name&gt;".</summary>
    public string EditorTitle { get => _editorTitle; private set => this.RaiseAndSetIfChanged(ref _editorTitle, value); }

    /// <summary>The credential's display name (the list title), e.g. "AWS credentials".</summary>
    public string Name
    {
        get => _name;
        set => this.RaiseAndSetIfChanged(ref _name, value);
    }

    /// <summary>The cloud service the credential is for — drives which fields the editor shows.</summary>
    public CloudProvider SelectedProvider
    {
        get => _selectedProvider;
        set
        {
            // Returning early on an unchanged value keeps a repeated binding write from rebuilding
            // Fields and throwing away what the user typed.
            if (_selectedProvider == value)
            {
                return;
            }

            this.RaiseAndSetIfChanged(ref _selectedProvider, value);
            this.RaisePropertyChanged(nameof(SelectedProviderOption));

            // Picking a different provider swaps the field set; values carry over
            // by key while adding a credential, but not while editing an existing one.
            RebuildFields(keepValues: _editingId is null);
        }
    }

    /// <summary>The <see cref="SelectedProvider"/> row, for the ComboBox binding.</summary>
    public CloudProviderOption SelectedProviderOption
    {
        // First throws if no option matches, so every CloudProvider value that SelectedProvider
        // can hold must appear in CloudCredentialSchemas.Providers.
        get => Providers.First(option => option.Provider == SelectedProvider);
        set
        {
            // A ComboBox can write null while its items are reset; ignoring it keeps
            // SelectedProvider on a real provider.
            if (value is null)
            {
                return;
            }

            SelectedProvider = value.Provider;
        }
    }

    /// <summary>The success/error line shown above the Save button.</summary>
    public string StatusMessage { get => _statusMessage; private set => this.RaiseAndSetIfChanged(ref _statusMessage, value); }

    /// <summary>True when <see cref="StatusMessage"/> is an error rather than a confirmation.</summary>
    public bool IsError { get => _isError; private set => this.RaiseAndSetIfChanged(ref _isError, value); }

    /// <summary>True when there is a success message to show.</summary>
    public bool HasSuccessMessage => !string.IsNullOrWhiteSpace(StatusMessage) && !IsError;

    /// <summary>Opens the editor on a fresh credential.</summary>
    public ReactiveCommand<Unit, Unit> AddCommand { get; }

    /// <summary>Saves the credential, then returns to the list.</summary>
    public ReactiveCommand<Unit, Unit> SaveCommand { get; }

    /// <summary>Leaves the editor without saving.</summary>
    public ReactiveCommand<Unit, Unit> CancelEditCommand { get; }

    /// <summary>Opens an existing credential picked from <see cref="Credentials"/>.</summary>
    public ReactiveCommand<CredentialItem, Unit> EditCommand { get; }

    /// <summary>Deletes a credential picked from <see cref="Credentials"/>.</summary>
    public ReactiveCommand<CredentialItem, Unit> DeleteCommand { get; }

    /// <summary>Wires the page to <paramref name="credentials"/> and loads the list.</summary>
    public CredentialsViewModel(ICloudCredentialService credentials, IToastService toasts)
    {
        _credentials = credentials;
        _toasts = toasts;

        AddCommand = ReactiveCommand.Create(BeginAdd);
        SaveCommand = ReactiveCommand.CreateFromTask(SaveAsync);
        CancelEditCommand = ReactiveCommand.Create(CancelEdit);
        EditCommand = ReactiveCommand.CreateFromTask<CredentialItem>(BeginEditAsync);
        // A credential that cannot be loaded (removed meanwhile, unreadable storage) is reported
        // instead of escaping the command.
        EditCommand.ThrownExceptions.Subscribe(exception => _toasts.Show(exception.Message, ToastKind.Error));
        DeleteCommand = ReactiveCommand.CreateFromTask<CredentialItem>(DeleteAsync);

        // The load is started without being awaited, so the constructor returns before the list is
        // filled; a failure in ListAsync is shown as a toast.
        _ = ObserveAsync(LoadAsync(), exception => _toasts.Show(exception.Message, ToastKind.Error));
    }

    private async Task LoadAsync()
    {
        var overviews = await _credentials.ListAsync();
        Credentials.Clear();
        foreach (var overview in overviews)
        {
            Credentials.Add(new CredentialItem(overview));
        }

        // Credentials is changed in place, so the two computed flags get no notification of their
        // own and must be raised here after the list is refilled.
        this.RaisePropertyChanged(nameof(HasCredentials));
        this.RaisePropertyChanged(nameof(HasNoCredentials));
    }

    private void BeginAdd()
    {
        _editingId = null;
        EditorTitle = "New credential";
        Name = string.Empty;
        // The backing field is set directly so that the SelectedProvider setter does not rebuild
        // Fields with carried values; the explicit rebuild below runs with keepValues false.
        _selectedProvider = CloudProvider.Aws;
        this.RaisePropertyChanged(nameof(SelectedProvider));
        this.RaisePropertyChanged(nameof(SelectedProviderOption));
        RebuildFields(keepValues: false);
        IsEditing = true;
        SetStatus(string.Empty, isError: false);
    }

    private async Task BeginEditAsync(CredentialItem item)
    {
        var loaded = await _credentials.GetForEditAsync(item.Id);

        _editingId = loaded.Id;
        EditorTitle = $"Edit {loaded.Name}";
        Name = loaded.Name;
        // The setter is bypassed so that the rebuild happens once, with the saved-secret flags,
        // instead of a second time through the property.
        _selectedProvider = loaded.Provider;
        this.RaisePropertyChanged(nameof(SelectedProvider));
        this.RaisePropertyChanged(nameof(SelectedProviderOption));
        RebuildFields(keepValues: false, loaded.SavedSecretKeys);
        // Fields are filled only for keys present in loaded.Values; a key with a stored secret but
        // no returned value stays empty and is only marked as saved.
        foreach (var field in Fields)
        {
            if (loaded.Values.TryGetValue(field.Key, out var value))
            {
                field.Value = value;
            }
        }

        IsEditing = true;
        SetStatus(string.Empty, isError: false);
    }

    private void CancelEdit()
    {
        IsEditing = false;
        _editingId = null;
        SetStatus(string.Empty, isError: false);
    }

    private async Task SaveAsync()
    {
        // This guards against a second Save while the first one is still awaiting, which would
        // send two save requests for the same form.
        if (IsBusy)
        {
            return;
        }

        IsBusy = true;
        try
        {
            // Every field is sent, empty ones included, so the service receives one entry per
            // schema key of the selected provider.
            var values = Fields.ToDictionary(
                field => field.Key,
                field => field.Value,
                StringComparer.Ordinal);

            var saved = await _credentials.SaveAsync(new SaveCloudCredentialRequest
            {
                Id = _editingId,
                Name = Name,
                Provider = SelectedProvider,
                Values = values,
            });

            // The editor closes and _editingId is cleared only after a successful save; on failure
            // the form stays open with its values and the error is shown.
            IsEditing = false;
            _editingId = null;
            await LoadAsync();
            SetStatus($"Saved {saved.Name}.", isError: false);
        }
        catch (Exception exception)
        {
            // The exception message is shown to the user as it stands, so a save error stays in
            // the editor rather than closing it.
            SetStatus(exception.Message, isError: true);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task DeleteAsync(CredentialItem item)
    {
        try
        {
            await _credentials.DeleteAsync(item.Id);
            await LoadAsync();
            _toasts.Show($"Removed {item.Name}.");
        }
        catch (Exception exception)
        {
            _toasts.Show(exception.Message, ToastKind.Error);
        }
    }

    /// <summary>
    /// Replaces <see cref="Fields"/> with one field per key the selected provider
    /// needs. While editing, each field whose secret is already stored is flagged
    /// as such.
    /// </summary>
    private void RebuildFields(
        bool keepValues,
        IReadOnlySet<string>? savedSecrets = null)
    {
        // When values are carried, they are matched by exact key, so a field the new provider also
        // has keeps its value; for example, a key shared by two providers survives a switch
        // between them.
        var existing = keepValues
            ? Fields.ToDictionary(
                field => field.Key,
                field => field.Value,
                StringComparer.Ordinal)
            : new Dictionary<string, string>(StringComparer.Ordinal);

        // The collection is cleared and refilled rather than replaced, because Fields is a
        // get-only property the view binds to once.
        Fields.Clear();
        foreach (var spec in CloudCredentialSchemas.FieldsFor(SelectedProvider))
        {
            existing.TryGetValue(spec.Key, out var carried);
            var isSaved = savedSecrets is not null && savedSecrets.Contains(spec.Key);
            Fields.Add(new CredentialFieldItem(spec, carried, isSaved));
        }
    }

    private void SetStatus(string message, bool isError)
    {
        StatusMessage = message;
        // An empty message never counts as an error, so clearing the status also clears the error
        // state.
        IsError = isError && !string.IsNullOrWhiteSpace(message);
        // HasSuccessMessage is computed from both properties and gets no notification from their
        // setters, so it must be raised here.
        this.RaisePropertyChanged(nameof(HasSuccessMessage));
    }
}
