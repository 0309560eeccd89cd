/*
 * Checks the desktop shell's back navigation, its error reporting, the release of preference
 * subscriptions, toast actions and the persistence of preferences, each on the headless UI thread
 * with fresh ProgramServices. Catalog scope lives in CatalogSession, apart from the navigation
 * stack, so the back test checks that going back restores both the page and the scope. The failure
 * test breaks the database under running services by renaming tables, then checks that each load
 * or command reports an error rather than failing silently.
 */
using System.Windows.Input;
using Avalonia.Media;
using Microsoft.EntityFrameworkCore;
using TeldaNor.Core.Catalog;
using TeldaNor.Core.Credentials;
using TeldaNor.Core.Enums;
using TeldaNor.Core.Preferences;
using TeldaNor.Core.Scripts;
using TeldaNor.Data;
using TeldaNor.Desktop.Catalog;
using TeldaNor.Desktop.Navigation;
using TeldaNor.Desktop.Notifications;
using TeldaNor.Desktop.Preferences;
using TeldaNor.Desktop.ViewModels;

namespace TeldaNor.Tests;

[Collection(HeadlessCollection.Name)]
public class DesktopShellTests(HeadlessFixture headless)
{
    [Fact]
    public Task BackFromAScriptRestoresTheCatalogScope() => headless.Dispatch(async () =>
    {
        await using var services = new ProgramServices();
        var script = await services.Get<IScriptService>().CreateAsync(
            new NewScriptRequest { Name = "hello.sh", ScriptType = ScriptType.Bash, Content = "echo hi" });
        var session = services.Get<CatalogSession>();
        var navigation = services.Get<INavigationService>();

        session.SelectLibrary(DefaultCatalog.TeamId, DefaultCatalog.LibraryId, DefaultCatalog.TeamName, DefaultCatalog.LibraryName);
        navigation.NavigateTo<CatalogBrowserViewModel>();
        // The history now holds the browser at library scope, then the script page.
        navigation.NavigateToScript(script.Id);
        Assert.Equal(script.Id, Assert.IsType<ScriptViewModel>(navigation.CurrentViewModel).ScriptId);

        // The sidebar's Scripts entry moves the session to the team level before it navigates.
        session.ShowTeamScripts();
        navigation.NavigateTo<CatalogBrowserViewModel>();
        // Going back from the team-level browser must return to the script page and also put the
        // session back to the library scope it had when the script was opened.
        navigation.GoBack();
        Assert.IsType<ScriptViewModel>(navigation.CurrentViewModel);
        Assert.Equal((CatalogScope.Library, DefaultCatalog.LibraryId), (session.Scope, session.LibraryId));

        navigation.GoBack();
        Assert.IsType<CatalogBrowserViewModel>(navigation.CurrentViewModel);
        Assert.Equal((CatalogScope.Library, DefaultCatalog.LibraryName), (session.Scope, session.ScopeTitle));
        // The second back reaches the first browser at library scope, and with nothing left on the
        // history CanGoBack is false.
        Assert.False(navigation.CanGoBack);
    });

    [Fact]
    public Task FailedLoadsAndCommandsAreToldInsteadOfLost() => headless.Dispatch(async () =>
    {
        await using var services = new ProgramServices();
        var toasts = services.Get<IToastService>();
        var navigation = services.Get<INavigationService>();
        var session = services.Get<CatalogSession>();
        // Matches error toasts only, by a substring of their message.
        bool Told(string text) => toasts.Items.Any(toast => toast.Kind == ToastKind.Error && toast.Message.Contains(text));

        // Edit on a credential removed since the list was shown.
        var credentials = services.Get<ICloudCredentialService>();
        await credentials.SaveAsync(new SaveCloudCredentialRequest
        {
            Name = "gone", Provider = CloudProvider.Aws, Values = new Dictionary<string, string> { ["accessKeyId"] = "a", ["secretAccessKey"] = "s" },
        });
        navigation.NavigateTo<CredentialsViewModel>();
        var page = Assert.IsType<CredentialsViewModel>(navigation.CurrentViewModel);
        await HeadlessFixture.UntilAsync(() => page.Credentials.Count == 1);
        // The credential is deleted after the page has listed it, so the row passed to the edit
        // command refers to a record that no longer exists.
        await credentials.DeleteAsync(page.Credentials[0].Id);
        ((ICommand)page.EditCommand).Execute(page.Credentials[0]);
        await HeadlessFixture.UntilAsync(() => Told("Credential was not found"));

        // The catalog and the scripts can no longer be read.
        await using (var context = await services.Get<IDbContextFactory<TeldaNorDbContext>>().CreateDbContextAsync())
        {
            // Renaming the Teams and Scripts tables makes every later query of them fail while the
            // services keep running.
            await context.Database.ExecuteSqlRawAsync("ALTER TABLE Teams RENAME TO TeamsGone");
            await context.Database.ExecuteSqlRawAsync("ALTER TABLE Scripts RENAME TO ScriptsGone");
        }

        // Only resolving the main window view model is needed: the test then waits for navigation
        // to land on Home with an error toast for the catalog.
        services.Get<MainWindowViewModel>();
        await HeadlessFixture.UntilAsync(() => navigation.CurrentViewModel is HomeViewModel);
        Assert.True(Told("Could not load the catalog"));

        navigation.NavigateTo<ScriptsViewModel>();
        await HeadlessFixture.UntilAsync(() => Told("Could not load scripts"));

        // The schedule editor for a new schedule reports through its own IsError and
        // StatusMessage, and the message names the missing Scripts table.
        navigation.NavigateToScheduleEditor(null);
        var editor = Assert.IsType<ScheduleEditorViewModel>(navigation.CurrentViewModel);
        await HeadlessFixture.UntilAsync(() => editor.IsError && editor.StatusMessage.Contains("Scripts"));

        // Clearing the toasts first means Told("Teams") can only match a toast from the Add
        // command below.
        toasts.Items.Clear();
        session.ShowTeamNotebooks();
        navigation.NavigateTo<CatalogBrowserViewModel>();
        // Adding at team-notebook scope needs the Teams table, so the command must report the
        // failure as a toast.
        Assert.IsType<CatalogBrowserViewModel>(navigation.CurrentViewModel).AddCommand.Execute(null);
        await HeadlessFixture.UntilAsync(() => Told("Teams"));
    });

    [Fact]
    public Task LeavingAScriptPageLetsThePreferencesGoOfItsRunHistory() => headless.Dispatch(async () =>
    {
        await using var services = new ProgramServices();
        var script = await services.Get<IScriptService>().CreateAsync(
            new NewScriptRequest { Name = "hello.sh", ScriptType = ScriptType.Bash, Content = "echo hi" });
        var navigation = services.Get<INavigationService>();
        navigation.NavigateToScript(script.Id);
        var history = Assert.IsType<ScriptViewModel>(navigation.CurrentViewModel).History;
        var raised = 0;
        // Counts only the notifications for TimestampHighlightColor.
        history.PropertyChanged += (_, args) => raised += args.PropertyName == nameof(history.TimestampHighlightColor) ? 1 : 0;

        navigation.NavigateTo<HomeViewModel>();
        // The preference changes after the script page has been left, so a zero count shows the
        // history no longer listens to the preferences.
        services.Get<UiPreferences>().TimestampHighlightColor = Colors.Orange;

        Assert.Equal(0, raised);
    });

    [Fact]
    public Task ToastUndoRunsTheActionAndDismisses() => headless.Dispatch(() =>
    {
        // A ToastService used on its own, without the program's services.
        var toasts = new ToastService();
        var undone = false;
        toasts.Show("Script deleted", ToastKind.Success, "Undo", () => undone = true);
        toasts.Show("Saved");

        var toast = toasts.Items[0];
        Assert.True(toast.HasAction);
        Assert.False(toasts.Items[1].HasAction);
        // Running the action calls the callback and removes its toast, leaving only "Saved".
        toast.ActionCommand!.Execute(null);

        Assert.True(undone);
        Assert.Equal(["Saved"], toasts.Items.Select(item => item.Message));
        // Dispatch takes a Task-returning body, so the synchronous test returns a completed one.
        return Task.CompletedTask;
    });

    [Fact]
    public Task SavedPreferenceReadsBackInANewInstance() => headless.Dispatch(async () =>
    {
        await using var services = new ProgramServices();
        var preferences = services.Get<UiPreferences>();
        preferences.TimestampHighlightColor = Colors.Orange;
        preferences.AdvancedOutputFind = true;
        // Color and output find are stored only through their explicit save calls, while the
        // execution target is stored by its own setter method.
        await preferences.SaveTimestampHighlightColorAsync();
        await preferences.SaveAdvancedOutputFindAsync();
        await preferences.SetLastExecutionTargetAsync(ExecutionTarget.Docker);

        // A new UiPreferences over the same settings store starts from nothing until LoadAsync
        // reads the stored values.
        var reread = new UiPreferences(services.Get<IAppSettingsStore>());
        await reread.LoadAsync();
        Assert.Equal(
            (Colors.Orange, true, ExecutionTarget.Docker),
            (reread.TimestampHighlightColor, reread.AdvancedOutputFind, reread.LastExecutionTarget));
    });
}
