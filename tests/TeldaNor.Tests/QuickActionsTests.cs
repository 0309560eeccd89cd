/*
 * Drives the Quick Actions window end to end in the headless Avalonia host, using the program's
 * real services. It seeds two Bash scripts, opens the window through MinimizedViewHost, and then
 * types a search, runs the match with an edited parameter, starts an ad hoc Quick Run and finally
 * switches to the main window. Most steps post work that the test cannot await directly, so
 * UntilAsync polls the view model until the expected state appears. The finally block hides the
 * main window and clears Desktop.MainWindow, so later tests in the shared headless collection do
 * not inherit it.
 */
using System.Reactive.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.VisualTree;
using TeldaNor.Core.Enums;
using TeldaNor.Core.Scripts;
using TeldaNor.Desktop;
using TeldaNor.Desktop.Dialogs;
using TeldaNor.Desktop.Lifecycle;
using TeldaNor.Desktop.ViewModels;
using TeldaNor.Desktop.Views;

namespace TeldaNor.Tests;

/// <summary>
/// Tests in one xUnit collection never run in parallel, so this test and the other headless tests
/// do not drive the single Application.Current at the same time.
/// </summary>
[Collection(HeadlessCollection.Name)]
public class QuickActionsTests(HeadlessFixture headless)
{
    /// <summary>
    /// Linux has no global hotkey, so the test calls the host's Show as the hotkey would, with the
    /// main window in the background, and drives the Quick Actions window from there.
    /// </summary>
    [Fact]
    public Task QuickActionsSearchesRunsQuickRunsAndOpensTheMainWindow() => headless.Dispatch(async () =>
    {
        await using var services = new ProgramServices();
        var scripts = services.Get<IScriptService>();
        await scripts.CreateAsync(new NewScriptRequest
        {
            Name = "hello.sh", ScriptType = ScriptType.Bash, Content = "echo \"hello {{TeldaNor:who=world}}\"",
        });
        await scripts.CreateAsync(new NewScriptRequest { Name = "other.sh", ScriptType = ScriptType.Bash, Content = "echo other" });
        ((App)Application.Current!).OnFrameworkInitializationCompleted();
        var main = HeadlessFixture.Desktop.MainWindow!;
        try
        {
            MinimizedWindow? opened = null;
            // The test takes the window from this class handler rather than from Show. Disposing
            // the subscription at the end of the scope removes the handler.
            using var watch = Window.WindowOpenedEvent.AddClassHandler<MinimizedWindow>((shown, _) => opened = shown);
            services.Get<MinimizedViewHost>().Show();
            // Waits until the window is both opened and visible before any key input is sent to
            // it.
            var window = await UntilAsync(() => opened is { IsVisible: true } ? opened : null);
            var quick = (MinimizedViewModel)window.GetVisualDescendants().OfType<MinimizedView>().Single().DataContext!;

            window.KeyTextInput("hello");
            // A single result means other.sh was filtered out. The probe returns Selected, so the
            // wait also needs a selected item for Enter to act on.
            await UntilAsync(() => quick.ListTitle == "Results" && quick.Items.Count == 1 ? quick.Selected : null);
            window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
            // The default value "world" comes from the marker in hello.sh.
            var options = await UntilAsync(() => quick.RunOptions);
            Assert.Equal("world", options.Parameters.Single().Value);
            options.Parameters.Single().Value = "quick";
            await options.RunCommand.Execute();
            // The title showing exit 0 marks the run as complete before its output lines are
            // checked.
            await UntilAsync(() => quick.OutputTitle == "Finished (exit 0)" ? quick.Output : null);
            Assert.Contains(quick.Output.Lines, line => line.Rest == "hello quick");

            await quick.BackCommand.Execute();
            // Back leaves the output view first, and then the Quick Run editor is opened.
            await quick.QuickRunCommand.Execute();
            quick.QuickRunType = ScriptType.Bash;
            quick.QuickRunContent = "echo ad hoc";
            await quick.StartQuickRunCommand.Execute();
            // A Quick Run also passes through the run options before it starts.
            await (await UntilAsync(() => quick.RunOptions)).RunCommand.Execute();
            await UntilAsync(() => quick.OutputTitle == "Quick Run finished" ? quick.Output : null);
            Assert.Contains(quick.Output.Lines, line => line.Rest == "ad hoc");

            await quick.OpenMainCommand.Execute();
            await UntilAsync(() => main.IsVisible ? main : null);
            // Opening the main window hides the Quick Actions window.
            Assert.False(window.IsVisible);
        }
        finally
        {
            main.Hide();
            HeadlessFixture.Desktop.MainWindow = null;
        }
    });

    /// <summary>
    /// Waits, at most five seconds, for the window's posted work or a run to produce a value.
    /// </summary>
    private static async Task<T> UntilAsync<T>(Func<T?> probe) where T : class
    {
        // 200 tries with 25 ms between them give the five-second limit. A null from the probe
        // means keep waiting.
        for (var wait = 0; wait < 200; wait++)
        {
            if (probe() is { } value)
            {
                return value;
            }

            await Task.Delay(25);
        }

        throw new TimeoutException("Quick Actions did not reach the expected state.");
    }
}
