/*
 * Main window state: builds the navigation commands, tracks the active team and its scripts for
 * the search box, and backs the account chip. The constructor wires everything, and several
 * sources trigger a reload of the script list: team changes, script-change and import messages,
 * and start-up. Start-up first settles the active team from the catalog tree, then loads scripts,
 * and always ends on Home. Concurrent loads share one counter, so only the newest result reaches
 * Scripts.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using TeldaNor.Core.Catalog;
using TeldaNor.Core.Scripts;
using TeldaNor.Desktop.Catalog;
using TeldaNor.Desktop.Cloud;
using TeldaNor.Desktop.Commands;
using TeldaNor.Desktop.Dialogs;
using TeldaNor.Desktop.Lifecycle;
using TeldaNor.Desktop.MessageBuses;
using TeldaNor.Desktop.Navigation;
using TeldaNor.Desktop.Notifications;
using TeldaNor.Desktop.Preferences;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ReactiveUI;

namespace TeldaNor.Desktop.ViewModels;

public class MainWindowViewModel : ReactiveObject
{
    private object? _currentViewModel;
    /// <summary>
    /// Counter that each LoadScriptsAsync call increments; a finished load writes Scripts only if
    /// the counter still equals the value it took.
    /// </summary>
    private int _scriptsLoad;
    private readonly QuickRunner _quickRunner;
    private readonly IScriptService _scriptService;
    private readonly ICatalogService _catalogService;
    private readonly IRunPrompt _runPrompt;
    private readonly AppLifetimeHost _lifetime;
    private readonly ILogger<MainWindowViewModel> _logger;

    public object? CurrentViewModel
    {
        get => _currentViewModel;
        set => this.RaiseAndSetIfChanged(ref _currentViewModel, value);
    }

    public CatalogSession CatalogSession { get; }
    public CloudSession CloudSession { get; }
    public INavigationService NavigationService { get; }
    public IToastService Toasts { get; }
    public ICommand? QuickRunCommand { get; set; }
    public ICommand? GoBackCommand { get; set; }
    public ICommand? SearchCommand { get; set; }
    public ICommand? NavigateToAddScriptView { get; set; }
    public ICommand? NavigateToHomeView { get; set; }
    public ICommand? NavigateToScriptsView { get; set; }
    public ICommand? NavigateToDeletedScripts { get; set; }
    public ICommand? NavigateToLibrariesView { get; set; }
    public ICommand? NavigateToNotebooksView { get; set; }
    public ICommand? NavigateToSchedules { get; set; }
    public ICommand? NavigateToDockerImages { get; set; }
    public ICommand? NavigateToCredentials { get; set; }
    public ICommand? NavigateToCloud { get; set; }
    public ICommand? NavigateToAccountCommand { get; set; }
    public ICommand? NavigateToPreferences { get; set; }
    public ICommand? NavigateToAbout { get; set; }
    public ICommand? ExitToBackgroundCommand { get; set; }
    public ICommand? ForceQuitCommand { get; set; }
    public ICommand? ChangeTeamCommand { get; set; }
    public ICommand DismissToastCommand { get; }

    private string _output = "";
    private IEnumerable<ScriptOverview> _scripts = Array.Empty<ScriptOverview>();
    public ObservableCollection<ScriptOverview> SearchSuggestions { get; } = new ObservableCollection<ScriptOverview>();
    public ObservableCollection<ScriptOverview> SelectedSuggestion { get; set; } = new ObservableCollection<ScriptOverview>();

    public MainWindowViewModel(
        INavigationService navigationService,
        IScriptService scriptService,
        ICatalogService catalogService,
        CatalogSession catalogSession,
        CloudSession cloudSession,
        QuickRunner quickRunner,
        IRunPrompt runPrompt,
        IToastService toasts,
        AppLifetimeHost lifetime,
        ILogger<MainWindowViewModel> logger)
    {
        _quickRunner = quickRunner;
        _scriptService = scriptService;
        _catalogService = catalogService;
        _runPrompt = runPrompt;
        _lifetime = lifetime;
        CatalogSession = catalogSession;
        CloudSession = cloudSession;
        Toasts = toasts;
        _logger = logger;
        NavigationService = navigationService;
        // Each toast passes itself as the command parameter, and the toast service removes that
        // one.
        DismissToastCommand = ReactiveCommand.Create<ToastMessage>(Toasts.Dismiss);
        RegisterCommands();

        // The three chip properties are computed from CloudSession and have no setters, so any
        // session change has to announce them here for the bound view to re-read them.
        CloudSession.Changed.Subscribe(_ =>
        {
            this.RaisePropertyChanged(nameof(AccountChipLabel));
            this.RaisePropertyChanged(nameof(AccountChipTip));
            this.RaisePropertyChanged(nameof(AccountChipInitial));
        });

        // WhenAnyValue also emits the current TeamId on subscribe, so this starts a load during
        // construction alongside InitializeAsync; the load counter keeps only the later result.
        CatalogSession.WhenAnyValue(session => session.TeamId)
            .Subscribe(teamId =>
            {
                _ = LoadScriptsAsync();
            });

        // Another part of the app reports changed scripts or an imported app state through the
        // bus, and the search list is refreshed to match.
        MessageBus.Current.Listen<ScriptsChangedMessage>().Subscribe(message =>
        {
            _ = LoadScriptsAsync();
        });
        MessageBus.Current.Listen<AppStateImportedMessage>().Subscribe(message =>
        {
            _ = LoadScriptsAsync();
        });

        // This is started without awaiting because a constructor cannot be async. Home is shown
        // once the team and the scripts are ready, or their load has failed.
        _ = InitializeAsync();
    }

    /// <summary>
    /// Any failure in either step is logged and shown as an error toast instead of escaping the
    /// discarded task. Navigation to Home still happens.
    /// </summary>
    private async Task InitializeAsync()
    {
        try
        {
            await EnsureActiveTeamAsync();
            await LoadScriptsAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Loading the active team at start failed");
            Toasts.Show($"Could not load the catalog: {ex.Message}", ToastKind.Error);
        }

        NavigationService.NavigateTo<HomeViewModel>();
    }

    /// <summary>
    /// Chooses the team to activate in this order: the session's current TeamId if it appears in
    /// the tree, else the item flagged IsDefault, else the first item. For example, a stored id
    /// that is missing from the tree falls through to the default team. With an empty tree, the
    /// index into tree[0] fails, and InitializeAsync's catch reports the error.
    /// </summary>
    private async Task EnsureActiveTeamAsync()
    {
        var tree = await _catalogService.ListTreeAsync();
        // TeamId is nullable, so the null check comes first and keeps .Value from being read on an
        // empty session.
        var current = tree.FirstOrDefault(item => CatalogSession.TeamId != null && item.Id == CatalogSession.TeamId.Value)
            ?? tree.FirstOrDefault(item => item.IsDefault)
            ?? tree[0];
        // Setting the team changes TeamId, which also fires the WhenAnyValue subscription above.
        CatalogSession.SetTeam(current.Id, current.Name);
    }

    private void RegisterCommands()
    {
        QuickRunCommand = new AsyncCommand(QuickRunAsync);
        GoBackCommand = ReactiveCommand.Create(() => NavigationService.GoBack());
        SearchCommand = ReactiveCommand.Create(Search);

        NavigateToHomeView = ReactiveCommand.Create(() => NavigationService.NavigateTo<HomeViewModel>());
        NavigateToAddScriptView = ReactiveCommand.Create(() => NavigationService.NavigateTo<AddScriptViewModel>());
        // These four commands open the same CatalogBrowserViewModel. The Show call that runs
        // before navigation sets which listing the browser opens on.
        ChangeTeamCommand = ReactiveCommand.Create(() =>
        {
            CatalogSession.ShowTeams();
            NavigationService.NavigateTo<CatalogBrowserViewModel>();
        });
        NavigateToLibrariesView = ReactiveCommand.Create(() =>
        {
            CatalogSession.ShowLibraries();
            NavigationService.NavigateTo<CatalogBrowserViewModel>();
        });
        NavigateToNotebooksView = ReactiveCommand.Create(() =>
        {
            CatalogSession.ShowTeamNotebooks();
            NavigationService.NavigateTo<CatalogBrowserViewModel>();
        });
        NavigateToScriptsView = ReactiveCommand.Create(() =>
        {
            CatalogSession.ShowTeamScripts();
            NavigationService.NavigateTo<CatalogBrowserViewModel>();
        });
        NavigateToDeletedScripts = ReactiveCommand.Create(() => NavigationService.NavigateToDeletedScripts());
        NavigateToSchedules = ReactiveCommand.Create(() => NavigationService.NavigateTo<ScheduleManagerViewModel>());
        NavigateToDockerImages = ReactiveCommand.Create(() => NavigationService.NavigateTo<DockerImagesViewModel>());
        NavigateToCredentials = ReactiveCommand.Create(() => NavigationService.NavigateTo<CredentialsViewModel>());
        // The sidebar entry and the account chip share one handler, which chooses the page from
        // the sign-in state.
        NavigateToCloud = ReactiveCommand.Create(NavigateToCloudOrLogin);
        NavigateToAccountCommand = ReactiveCommand.Create(NavigateToCloudOrLogin);
        NavigateToPreferences = ReactiveCommand.Create(() => NavigationService.NavigateTo<PreferencesViewModel>());
        NavigateToAbout = ReactiveCommand.Create(() => NavigationService.NavigateTo<AboutViewModel>());
        // These commands come from the lifetime host rather than being created here, so this class
        // only exposes them.
        ExitToBackgroundCommand = _lifetime.ExitToBackgroundCommand;
        ForceQuitCommand = _lifetime.ForceQuitCommand;
    }

    public async Task LoadScriptsAsync()
    {
        // The two nulls leave the other filters open, so every script of the active team is
        // listed. Loads overlap (start, team switches, messages); only the latest one is applied,
        // so an earlier one that ends later cannot put an older team's list back.
        var load = ++_scriptsLoad;
        try
        {
            var scripts = await _scriptService.ListScriptsAsync(CatalogSession.TeamId, null, null);
            // Example: load 1 starts, then load 2 starts and finishes. When load 1 finishes, 1
            // differs from 2, so its list is dropped.
            if (load == _scriptsLoad) Scripts = scripts;
        }
        catch (Exception ex)
        {
            // On failure Scripts keeps its previous list; nothing is cleared.
            _logger.LogError(ex, "Loading the scripts for search failed");
        }
    }

    public string Output
    {
        get => _output;
        set => this.RaiseAndSetIfChanged(ref _output, value);
    }

    public IEnumerable<ScriptOverview> Scripts
    {
        get => _scripts;
        set => this.RaiseAndSetIfChanged(ref _scripts, value);
    }

    private ScriptOverview? _selectedScript;

    public ScriptOverview? SelectedScript
    {
        get => _selectedScript;
        set
        {
            // This check keeps a repeated pick of the same script from navigating again.
            // RaiseAndSetIfChanged alone would skip only the notification, not the navigation
            // below.
            if (value == _selectedScript) return;
            this.RaiseAndSetIfChanged(ref _selectedScript, value);
            // The script page opens without its parameter-set and run-history panes. Setting null
            // clears the selection without navigating.
            if (value is not null) NavigationService.NavigateToScript(value.Id, showParameterSets: false, showRunHistory: false);
        }
    }

    private string _searchText = string.Empty;
    public string SearchText
    {
        get => _searchText;
        set
        {
            this.RaiseAndSetIfChanged(ref _searchText, value);
            // Typing text that no longer matches the selected script's name clears the selection
            // directly, without going through the setter. That way no navigation fires, and a
            // later pick of the same script counts as a change again. No change is raised: the
            // search box clears its own selection, and a null pushed into it would put its last
            // typed text back over what is being typed.
            if (_selectedScript is not null && !string.Equals(_selectedScript.Name, value, StringComparison.Ordinal))
            {
                _selectedScript = null;
            }
        }
    }

    /// <summary>
    /// The display name when signed in, otherwise a sign-in prompt.
    /// </summary>
    public string AccountChipLabel => CloudSession.IsSignedIn ? CloudSession.DisplayName : "Sign in";
    public string AccountChipTip => CloudSession.IsSignedIn
        ? "TeldaNor Cloud"
        : "Sign in to TeldaNor Cloud";

    public string AccountChipInitial
    {
        get
        {
            // Signed out, or a blank username, shows a fixed letter.
            if (!CloudSession.IsSignedIn || string.IsNullOrWhiteSpace(CloudSession.Username))
            {
                return "N";
            }

            var identity = CloudSession.Username!;
            // Takes the text before the first '@' only when '@' is not the first character. "kim"
            // gives "K", and "@team" keeps the whole string, giving "@".
            var local = identity.IndexOf('@') is > 0 ? identity[..identity.IndexOf('@')] : identity;
            return local[..1].ToUpperInvariant();
        }
    }

    private void NavigateToCloudOrLogin()
    {
        if (CloudSession.IsSignedIn)
        {
            NavigationService.NavigateTo<CloudViewModel>();
            return;
        }

        NavigationService.NavigateTo<LoginViewModel>();
    }

    public void Search()
    {
        // Leading and trailing spaces are dropped, so a query of only whitespace does nothing.
        var query = SearchText.Trim();
        if (query.Length == 0)
        {
            return;
        }

        NavigationService.NavigateToSearch(query);
    }

    /// <summary>
    /// Opens Quick Run as a modal dialog over the main window. The view model gets the window's
    /// Close through a delegate and a HostWindow reference. The using disposes the view model once
    /// the dialog closes, or when the owner check throws.
    /// </summary>
    private async Task QuickRunAsync()
    {
        using var viewModel = new QuickRunViewModel(_quickRunner, _runPrompt, Program.Services.GetRequiredService<UiPreferences>());
        var window = new QuickRunWindow { DataContext = viewModel };
        viewModel.Close = () => window.Close();
        viewModel.HostWindow = window;

        // The owner is the desktop lifetime's MainWindow. With no desktop lifetime or no main
        // window, the call throws before showing anything.
        if (Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime { MainWindow: { } owner })
        {
            throw new InvalidOperationException("Failed to show Quick Run. Main window is null.");
        }

        // Awaits until the dialog is closed, so disposal waits for the user.
        await window.ShowDialog(owner);
    }
    
    /// <summary>
    /// True while SearchSuggestions holds at least one item.
    /// </summary>
    public bool IsSearchOpen => SearchSuggestions.Count > 0;
}
