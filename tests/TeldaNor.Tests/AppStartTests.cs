using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Logging;
using Avalonia.VisualTree;
using TeldaNor.Core.Enums;
using TeldaNor.Core.Scripts;
using TeldaNor.Desktop;
using TeldaNor.Desktop.Catalog;
using TeldaNor.Desktop.Cloud;
using TeldaNor.Desktop.Lifecycle;
using TeldaNor.Desktop.Navigation;
using TeldaNor.Desktop.Scheduling;
using TeldaNor.Desktop.Updates;
using TeldaNor.Desktop.ViewModels;

namespace TeldaNor.Tests;

/// <summary>
/// Tests in one xUnit collection run one after another and share the headless session, which the
/// global Logger.Sink and MainWindow rely on.
/// </summary>
[Collection(HeadlessCollection.Name)]
public class AppStartTests(HeadlessFixture headless)
{
    [Fact]
    public Task AppStartsAndEveryPageOpensInTheMainWindow() => headless.Dispatch(async () =>
    {
        await using var services = new ProgramServices();
        var script = await services.Get<IScriptService>().CreateAsync(
            new NewScriptRequest { Name = "hello.sh", ScriptType = ScriptType.Bash, Content = "echo hi" });
        // The background hosts are started so the pages run against the same services as a running
        // app.
        services.Get<CloudCatalogSync>().Start();
        services.Get<ScheduleHost>().Start();
        services.Get<AppUpdateHost>().Start();

        var app = (App)Application.Current!;
        var bindingErrors = new BindingErrorSink();
        // Logger.Sink is global, so the finally block resets it and binding logs from other tests
        // are not collected here.
        Logger.Sink = bindingErrors;
        try
        {
            // The session started App before Program.Services existed; the framework start now
            // hands the program's main window to the lifetime.
            app.OnFrameworkInitializationCompleted();
            var window = Assert.IsType<MainWindow>(HeadlessFixture.Desktop.MainWindow);
            window.Show();
            var navigation = services.Get<INavigationService>();
            var session = services.Get<CatalogSession>();
            // Waits at most 200 × 25 ms = 5 s for Home. A timeout does not fail here; the first
            // page check does.
            for (var wait = 0; navigation.CurrentViewModel is not HomeViewModel && wait < 200; wait++)
            {
                await Task.Delay(25);
            }

            // The order must match the expected view names in the assertion below. The catalog
            // browser is opened three times, once per session mode.
            Action[] pages =
            [
                navigation.NavigateTo<HomeViewModel>,
                () => { session.ShowLibraries(); navigation.NavigateTo<CatalogBrowserViewModel>(); },
                () => { session.ShowTeamNotebooks(); navigation.NavigateTo<CatalogBrowserViewModel>(); },
                () => { session.ShowTeamScripts(); navigation.NavigateTo<CatalogBrowserViewModel>(); },
                navigation.NavigateTo<ScriptsViewModel>,
                navigation.NavigateToDeletedScripts,
                () => navigation.NavigateToAddScript(),
                navigation.NavigateTo<ScheduleManagerViewModel>,
                () => navigation.NavigateToScheduleEditor(null),
                navigation.NavigateTo<DockerImagesViewModel>,
                navigation.NavigateTo<CredentialsViewModel>,
                navigation.NavigateTo<CloudViewModel>,
                navigation.NavigateTo<LoginViewModel>,
                navigation.NavigateTo<PreferencesViewModel>,
                navigation.NavigateTo<AboutViewModel>,
                () => navigation.NavigateToScript(script.Id, showParameterSets: true, showRunHistory: true),
                () => navigation.NavigateToEditScript(script.Id),
                () => navigation.NavigateToRunHistory(script.Id),
                () => navigation.NavigateToParameterSets(script.Id),
                () => navigation.NavigateToSearch("hello"),
            ];
            var shown = new List<string>();
            foreach (var open in pages)
            {
                open();
                shown.Add(await ShownPageAsync(window, navigation));
            }

            // Back from search returns to the page before it, the parameter sets view, which is
            // why it ends the expected list.
            navigation.GoBack();
            shown.Add(await ShownPageAsync(window, navigation));

            Assert.Equal(
                ["HomeView", "CatalogBrowserView", "CatalogBrowserView", "CatalogBrowserView", "ScriptsView",
                 "DeletedScriptsView", "AddScriptView", "ScheduleManagerView", "ScheduleEditorView", "DockerImagesView",
                 "CredentialsView", "CloudView", "LoginView", "PreferencesView", "AboutView", "ScriptView",
                 "EditScriptView", "ScriptRunHistoryView", "ScriptParameterSetsView", "SearchResultsView",
                 "ScriptParameterSetsView"],
                shown);
            Assert.True(bindingErrors.Errors.Count == 0, string.Join(Environment.NewLine, bindingErrors.Errors));
            window.Hide();
        }
        finally
        {
            Logger.Sink = null;
            // Cleared so the next test's OnFrameworkInitializationCompleted installs its own main
            // window.
            HeadlessFixture.Desktop.MainWindow = null;
        }
    });

    [Fact]
    public Task ExitToTheBackgroundHidesTheWindowAndTheTrayIconBringsItBackOrAsksToForceQuit() => headless.Dispatch(async () =>
    {
        await using var services = new ProgramServices();
        var app = (App)Application.Current!;
        app.OnFrameworkInitializationCompleted();
        var window = HeadlessFixture.Desktop.MainWindow!;
        var host = services.Get<AppLifetimeHost>();
        try
        {
            window.Show();
            Window? prompt = null;
            // Any window opening other than the main one is taken as the prompt. Disposing the
            // handle removes the handler.
            using var watch = Window.WindowOpenedEvent.AddClassHandler<Window>((opened, _) => prompt = opened == window ? prompt : opened);
            async Task AnswerAsync(Task asking, string title, string answer)
            {
                // WhenAny lets a task that ends without showing a prompt stop the wait, and the
                // next assertion then reports its exception.
                await Task.WhenAny(asking, HeadlessFixture.UntilAsync(() => prompt is not null));
                Assert.False(asking.IsFaulted, asking.Exception?.InnerException?.Message);
                Assert.Equal(title, prompt!.Title);
                // Exactly one button must carry the answer text, or Single fails the test.
                prompt.GetVisualDescendants().OfType<Button>().Single(button => Equals(button.Content, answer))
                    .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                await asking;
                // Reset so the next answer waits for a new prompt and not the one already handled.
                prompt = null;
            }

            await AnswerAsync(host.ExitToBackgroundAsync(), "TeldaNor stays running", "Keep running");
            Assert.False(window.IsVisible);

            var tray = Assert.Single(TrayIcon.GetIcons(app)!);
            tray.Command!.Execute(null);
            await HeadlessFixture.UntilAsync(() => window.IsVisible);
            Assert.True(window.IsVisible);

            // Force Quit from the tray while hidden brings the window back to own its question.
            await AnswerAsync(host.ExitToBackgroundAsync(), "TeldaNor stays running", "Keep running");
            // The header must match this text exactly, and the item must be bound to the host's
            // own command.
            var forceQuit = tray.Menu!.Items.OfType<NativeMenuItem>().Single(item => item.Header == "Force Quit TeldaNor");
            Assert.Same(host.ForceQuitCommand, forceQuit.Command);
            await AnswerAsync(host.ForceQuitAsync(), "Force Quit TeldaNor?", "Cancel");
            Assert.True(window.IsVisible);
            // Cancel must leave the window shown and the app not quitting.
            Assert.False(host.IsQuitting);
        }
        finally
        {
            window.Hide();
            HeadlessFixture.Desktop.MainWindow = null;
        }
    });

    /// <summary>
    /// Lets the page load and lay out, then names the view the main window's page area realized
    /// for the current view model.
    /// </summary>
    private static async Task<string> ShownPageAsync(MainWindow window, INavigationService navigation)
    {
        // A fixed 100 ms for the page to load. A slower load shows up as a failed assertion below.
        await Task.Delay(100);
        window.UpdateLayout();
        // The first content control holding a view model is taken as the page area.
        var page = window.GetVisualDescendants().OfType<ContentControl>()
            .First(control => control.Content is ViewModelBase);
        Assert.Same(navigation.CurrentViewModel, page.Content);
        // Presenter.Child is the view built for the view model. Its DataContext must be that same
        // view model.
        var view = Assert.IsAssignableFrom<Control>(page.Presenter?.Child);
        Assert.Same(page.Content, view.DataContext);
        // IsArrangeValid shows that layout finished for the view.
        Assert.True(view.IsArrangeValid);
        return view.GetType().Name;
    }

    /// <summary>
    /// Collects the binding failures Avalonia reports while the pages are shown.
    /// </summary>
    private sealed class BindingErrorSink : ILogSink
    {
        public List<string> Errors { get; } = [];

        /// <summary>
        /// Only binding messages at Warning or above count.
        /// </summary>
        public bool IsEnabled(LogEventLevel level, string area)
            => level >= LogEventLevel.Warning && area == LogArea.Binding;

        public void Log(LogEventLevel level, string area, object? source, string messageTemplate)
            => Log(level, area, source, messageTemplate, []);

        public void Log(LogEventLevel level, string area, object? source, string messageTemplate, params object?[] propertyValues)
        {
            // A null on the way to the value (nothing selected yet, a page being taken down) is
            // not a failure.
            if (IsEnabled(level, area) && propertyValues.LastOrDefault() is not "Value is null.")
            {
                Errors.Add($"{source?.GetType().Name}: {messageTemplate} {string.Join(" | ", propertyValues)}");
            }
        }
    }
}
