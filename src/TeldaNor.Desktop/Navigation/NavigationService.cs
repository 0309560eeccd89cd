/*
 * Keeps the app's current screen as a ViewModel rebuilt from a NavigationFrame record, with a
 * stack of earlier frames for going back. Each public navigation method builds a frame holding a
 * destination, a catalog snapshot captured from CatalogSession and any selection data. Navigate
 * pushes the old frame, stores the new one and builds a fresh ViewModel through Create from the
 * service provider. GoBack pops a frame and restores its catalog snapshot before rebuilding. The
 * outgoing ViewModel is disposed only after its replacement is set.
 */
using TeldaNor.Desktop.Catalog;
using TeldaNor.Desktop.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using ReactiveUI;

namespace TeldaNor.Desktop.Navigation;

public class NavigationService : ReactiveObject, INavigationService
{
    private readonly IServiceProvider _serviceProvider;
    private readonly CatalogSession _catalogSession;
    /// <summary>
    /// Frames left behind by forward navigation, most recent on top; replace navigation and GoBack
    /// never add to it.
    /// </summary>
    private readonly Stack<NavigationFrame> _history = new();

    private ViewModelBase _currentViewModel;
    /// <summary>
    /// The frame the current ViewModel was built from; null until the first navigation.
    /// </summary>
    private NavigationFrame _currentFrame;

    public ViewModelBase CurrentViewModel
    {
        get => _currentViewModel;
        private set => this.RaiseAndSetIfChanged(ref _currentViewModel, value);
    }

    /// <summary>
    /// Computed from the stack, so each method that changes the stack raises this property's change
    /// notification itself.
    /// </summary>
    public bool CanGoBack => _history.Count > 0;

    public NavigationService(
        IServiceProvider serviceProvider,
        CatalogSession catalogSession)
    {
        _serviceProvider = serviceProvider;
        _catalogSession = catalogSession;
    }

    public void NavigateTo<TViewModel>()
        where TViewModel : ViewModelBase
    {
        Navigate(FrameFor<TViewModel>(), replace: false);
    }

    public void NavigateReplace<TViewModel>()
        where TViewModel : ViewModelBase
    {
        // Replace skips both the same-frame check and the push, so the screen is rebuilt even if
        // identical and the old frame is not reachable by GoBack.
        Navigate(FrameFor<TViewModel>(), replace: true);
    }

    public void NavigateToAddScript(
        NewScriptDraft draft = null)
    {
        // IsSameAs compares drafts by reference, so passing a new draft object always navigates,
        // while a repeated call with null draft on this screen is ignored.
        Navigate(
            new NavigationFrame(
                NavigationDestination.AddScript,
                _catalogSession.Capture(),
                Draft: draft),
            replace: false);
    }

    /// <summary>
    /// A repeat call with the same script and panel flags while already on that screen is ignored;
    /// differing flags create a new history entry.
    /// </summary>
    public void NavigateToScript(
        Guid scriptId,
        bool showParameterSets = false,
        bool showRunHistory = false)
        => Navigate(
            new NavigationFrame(
                NavigationDestination.ViewScript,
                _catalogSession.Capture(),
                ScriptId: scriptId,
                ShowParameterSets: showParameterSets,
                ShowRunHistory: showRunHistory),
            replace: false);

    /// <summary>
    /// Take the settings in current frame and remember it
    /// </summary>
    public void RememberScriptBottomPanels(
        bool showParameterSets,
        bool showRunHistory)
    {
        // Only ViewScript frames carry panel flags; on any other screen the stored frame is left
        // untouched.
        if (_currentFrame == null ||
            _currentFrame.Destination != NavigationDestination.ViewScript)
            return;

        // Rewrites only the stored frame, not the live ViewModel, so the flags apply when this
        // frame is pushed and later rebuilt by GoBack, and in later sameness checks.
        _currentFrame = _currentFrame with
        {
            ShowParameterSets = showParameterSets,
            ShowRunHistory = showRunHistory
        };
    }

    public void NavigateToEditScript(Guid scriptId)
        => Navigate(
            new NavigationFrame(
                NavigationDestination.EditScript,
                _catalogSession.Capture(),
                ScriptId: scriptId),
            replace: false);

    public void NavigateToRunHistory(Guid scriptId)
        => Navigate(
            new NavigationFrame(
                NavigationDestination.RunHistory,
                _catalogSession.Capture(),
                ScriptId: scriptId),
            replace: false);

    public void NavigateToParameterSets(Guid scriptId)
        => Navigate(
            new NavigationFrame(
                NavigationDestination.ParameterSets,
                _catalogSession.Capture(),
                ScriptId: scriptId),
            replace: false);

    public void NavigateToSearch(string query)
    {
        // Empty or whitespace-only queries do nothing; "  foo " is stored as "foo", and the
        // case-insensitive comparison makes "FOO" on a "foo" results screen a no-op.
        var normalized = query.Trim();
        if (normalized.Length == 0)
            return;

        Navigate(
            new NavigationFrame(
                NavigationDestination.Search,
                _catalogSession.Capture(),
                SearchQuery: normalized),
            replace: false);
    }

    /// <summary>
    /// Goes through FrameFor, so the frame holds only the destination and catalog.
    /// </summary>
    public void NavigateToDeletedScripts()
        => NavigateTo<DeletedScriptsViewModel>();

    /// <summary>
    /// The schedule id travels in the ScriptId slot; null reaches the editor factory unchanged,
    /// unlike script screens which fall back to Guid.Empty.
    /// </summary>
    public void NavigateToScheduleEditor(Guid? scheduleId)
        => Navigate(
            new NavigationFrame(
                NavigationDestination.ScheduleEditor,
                _catalogSession.Capture(),
                ScriptId: scheduleId),
            replace: false);

    public void GoBack()
    {
        if (_history.Count == 0) return;

        var previous = _history.Pop();
        // Restored before Create so anything the new ViewModel reads from the session while being
        // built sees the snapshot this frame was captured with.
        _catalogSession.Restore(previous.Catalog);
        // The current frame is dropped rather than pushed, so there is no forward history to
        // return to.
        _currentFrame = previous;
        SetCurrentViewModel(Create(previous));
        this.RaisePropertyChanged(nameof(CanGoBack));
    }

    public void ClearHistory()
    {
        // Only the history goes; the current frame and ViewModel stay as they are.
        _history.Clear();
        this.RaisePropertyChanged(nameof(CanGoBack));
    }

    private void Navigate(
        NavigationFrame frame,
        bool replace)
    {
        // Forward navigation to a frame equal to the current one is ignored, which avoids
        // duplicate history entries and needless rebuilds.
        if (!replace &&
            _currentFrame != null &&
            _currentFrame.IsSameAs(frame))
            return;

        // The very first navigation has no frame to push.
        if (!replace && _currentFrame != null)
            _history.Push(_currentFrame);

        // The frame is stored before creating the ViewModel, and CanGoBack is raised even on
        // replace where the stack did not change.
        _currentFrame = frame;
        SetCurrentViewModel(Create(frame));
        this.RaisePropertyChanged(nameof(CanGoBack));
    }

    private void SetCurrentViewModel(ViewModelBase next)
    {
        // Held before assignment so it can be disposed after bindings have switched to the new
        // ViewModel.
        var previous = _currentViewModel;
        CurrentViewModel = next;

        // The reference check keeps the ViewModel just set from being disposed when the service
        // provider hands back the same instance again.
        if (previous is IDisposable disposable &&
            !ReferenceEquals(previous, next))
        {
            // Dispose exceptions are swallowed so a failing teardown cannot abort navigation after
            // the new screen is already in place.
            try { disposable.Dispose(); }
            catch { }
        }
    }

    private NavigationFrame FrameFor<TViewModel>()
        where TViewModel : ViewModelBase
        => typeof(TViewModel) switch
        {
            var type when type == typeof(HomeViewModel) =>
                Frame(NavigationDestination.Home),

            var type when type == typeof(CatalogBrowserViewModel) =>
                Frame(NavigationDestination.Catalog),

            var type when type == typeof(AddScriptViewModel) =>
                Frame(NavigationDestination.AddScript),

            var type when type == typeof(ScriptsViewModel) =>
                Frame(NavigationDestination.Scripts),

            var type when type == typeof(DeletedScriptsViewModel) =>
                Frame(NavigationDestination.DeletedScripts),

            var type when type == typeof(SearchResultsViewModel) =>
                Frame(NavigationDestination.Search),

            var type when type == typeof(DockerImagesViewModel) =>
                Frame(NavigationDestination.DockerImages),

            var type when type == typeof(CredentialsViewModel) =>
                Frame(NavigationDestination.Credentials),

            var type when type == typeof(CloudViewModel) =>
                Frame(NavigationDestination.Cloud),

            var type when type == typeof(LoginViewModel) =>
                Frame(NavigationDestination.Login),

            var type when type == typeof(PreferencesViewModel) =>
                Frame(NavigationDestination.Preferences),

            var type when type == typeof(AboutViewModel) =>
                Frame(NavigationDestination.About),

            var type when type == typeof(ScheduleManagerViewModel) =>
                Frame(NavigationDestination.Schedules),

            var type when type == typeof(ScheduleEditorViewModel) =>
                Frame(NavigationDestination.ScheduleEditor),

            _ => throw new InvalidOperationException(
                $"No navigation destination is registered for {typeof(TViewModel).Name}.")
        };

    /// <summary>
    /// Captures the catalog session state at the time of the call, the state GoBack later restores
    /// for this frame.
    /// </summary>
    private NavigationFrame Frame(
        NavigationDestination destination)
        => new(
            destination,
            _catalogSession.Capture());

    private ViewModelBase Create(
        NavigationFrame frame)
        => frame.Destination switch
        {
            NavigationDestination.Home
                => _serviceProvider.GetRequiredService<HomeViewModel>(),

            NavigationDestination.Catalog
                => _serviceProvider.GetRequiredService<CatalogBrowserViewModel>(),

            NavigationDestination.AddScript
                => _serviceProvider
                    .GetRequiredService<AddScriptViewModelFactory>()
                    .Create(frame.Draft),

            NavigationDestination.Scripts
                => _serviceProvider.GetRequiredService<ScriptsViewModel>(),

            NavigationDestination.DeletedScripts
                => _serviceProvider.GetRequiredService<DeletedScriptsViewModel>(),

            NavigationDestination.ViewScript
                => _serviceProvider
                    .GetRequiredService<ScriptViewModelFactory>()
                    .Create(frame.ScriptId ?? Guid.Empty, frame.ShowParameterSets, frame.ShowRunHistory),

            NavigationDestination.EditScript
                => _serviceProvider
                    .GetRequiredService<EditScriptViewModelFactory>()
                    .Create(frame.ScriptId ?? Guid.Empty),

            NavigationDestination.RunHistory
                => _serviceProvider
                    .GetRequiredService<ScriptRunHistoryViewModelFactory>()
                    .Create(frame.ScriptId ?? Guid.Empty, isFullView: true),

            NavigationDestination.ParameterSets
                => _serviceProvider
                    .GetRequiredService<ScriptParameterSetsViewModelFactory>()
                    .Create(frame.ScriptId ?? Guid.Empty, isFullView: true),
            
            NavigationDestination.Search
                => _serviceProvider
                    .GetRequiredService<SearchResultsViewModelFactory>()
                    .Create(frame.SearchQuery ?? string.Empty),

            NavigationDestination.DockerImages
                => _serviceProvider.GetRequiredService<DockerImagesViewModel>(),

            NavigationDestination.Credentials
                => _serviceProvider.GetRequiredService<CredentialsViewModel>(),

            NavigationDestination.Cloud
                => _serviceProvider.GetRequiredService<CloudViewModel>(),

            NavigationDestination.Login
                => _serviceProvider.GetRequiredService<LoginViewModel>(),

            NavigationDestination.Preferences
                => _serviceProvider.GetRequiredService<PreferencesViewModel>(),

            NavigationDestination.About
                => _serviceProvider.GetRequiredService<AboutViewModel>(),

            NavigationDestination.Schedules
                => _serviceProvider.GetRequiredService<ScheduleManagerViewModel>(),

            NavigationDestination.ScheduleEditor
                => _serviceProvider
                    .GetRequiredService<ScheduleEditorViewModelFactory>()
                    .Create(frame.ScriptId),

            _ => throw new InvalidOperationException(
                $"Unknown destination {frame.Destination}.")
        };
}
