using Avalonia.Media;
using TeldaNor.Core.Catalog;
using TeldaNor.Core.Enums;
using TeldaNor.Core.Preferences;
using TeldaNor.Core.Scripts;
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
        navigation.NavigateToScript(script.Id);
        Assert.Equal(script.Id, Assert.IsType<ScriptViewModel>(navigation.CurrentViewModel).ScriptId);

        // The sidebar's Scripts entry moves the session to the team level before it navigates.
        session.ShowTeamScripts();
        navigation.NavigateTo<CatalogBrowserViewModel>();
        navigation.GoBack();
        Assert.IsType<ScriptViewModel>(navigation.CurrentViewModel);
        Assert.Equal((CatalogScope.Library, DefaultCatalog.LibraryId), (session.Scope, session.LibraryId));

        navigation.GoBack();
        Assert.IsType<CatalogBrowserViewModel>(navigation.CurrentViewModel);
        Assert.Equal((CatalogScope.Library, DefaultCatalog.LibraryName), (session.Scope, session.ScopeTitle));
        Assert.False(navigation.CanGoBack);
    });

    [Fact]
    public Task ToastUndoRunsTheActionAndDismisses() => headless.Dispatch(() =>
    {
        var toasts = new ToastService();
        var undone = false;
        toasts.Show("Script deleted", ToastKind.Success, "Undo", () => undone = true);
        toasts.Show("Saved");

        var toast = toasts.Items[0];
        Assert.True(toast.HasAction);
        Assert.False(toasts.Items[1].HasAction);
        toast.ActionCommand!.Execute(null);

        Assert.True(undone);
        Assert.Equal(["Saved"], toasts.Items.Select(item => item.Message));
        return Task.CompletedTask;
    });

    [Fact]
    public Task SavedPreferenceReadsBackInANewInstance() => headless.Dispatch(async () =>
    {
        await using var services = new ProgramServices();
        var preferences = services.Get<UiPreferences>();
        preferences.TimestampHighlightColor = Colors.Orange;
        preferences.AdvancedOutputFind = true;
        await preferences.SaveTimestampHighlightColorAsync();
        await preferences.SaveAdvancedOutputFindAsync();
        await preferences.SetLastExecutionTargetAsync(ExecutionTarget.Docker);

        var reread = new UiPreferences(services.Get<IAppSettingsStore>());
        await reread.LoadAsync();
        Assert.Equal(
            (Colors.Orange, true, ExecutionTarget.Docker),
            (reread.TimestampHighlightColor, reread.AdvancedOutputFind, reread.LastExecutionTarget));
    });
}
