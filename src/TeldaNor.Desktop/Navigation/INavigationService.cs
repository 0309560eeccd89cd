/*
 * Contract for moving between screens: typed view-model navigation, script-specific destinations,
 * a back stack and remembered script panel state. It also declares an internal list of destination
 * names.
 */
using TeldaNor.Desktop.ViewModels;

namespace TeldaNor.Desktop.Navigation;

public interface INavigationService
{
    ViewModelBase? CurrentViewModel { get; }
    bool CanGoBack { get; }

    void NavigateTo<TViewModel>() where TViewModel : ViewModelBase;
    /// <summary>
    /// Differs from NavigateTo by replacing the current screen instead of adding it to the history.
    /// </summary>
    void NavigateReplace<TViewModel>() where TViewModel : ViewModelBase;
    void NavigateToAddScript(NewScriptDraft? draft = null);
    /// <summary>
    /// Both panel flags default to false, so a plain call opens the script without either bottom
    /// panel.
    /// </summary>
    void NavigateToScript(System.Guid scriptId, bool showParameterSets = false, bool showRunHistory = false);
    void NavigateToEditScript(System.Guid scriptId);
    void NavigateToRunHistory(System.Guid scriptId);
    void NavigateToParameterSets(System.Guid scriptId);
    /// <summary>
    /// Stores the panel flags without navigating anywhere.
    /// </summary>
    void RememberScriptBottomPanels(bool showParameterSets, bool showRunHistory);
    void NavigateToSearch(string query);
    void NavigateToDeletedScripts();
    /// <summary>
    /// A null scheduleId is accepted here, unlike the script methods, which require an id.
    /// </summary>
    void NavigateToScheduleEditor(System.Guid? scheduleId);
    void GoBack();
    void ClearHistory();
}

/// <summary>
/// Internal, so it stays out of the public navigation contract. It has eighteen named destinations.
/// </summary>
internal enum NavigationDestination
{
    Home,
    Catalog,
    AddScript,
    Scripts,
    DeletedScripts,
    ViewScript,
    EditScript,
    RunHistory,
    ParameterSets,
    Search,
    DockerImages,
    Credentials,
    Cloud,
    Login,
    Preferences,
    About,
    Schedules,
    ScheduleEditor
}
