/*
 * Drives the desktop program's view models through the one headless Avalonia session to check
 * three behaviours: renaming a library in the catalog browser, saving script versions in the
 * editor, and the main window's search text after a suggestion is picked. Each test builds its own
 * ProgramServices over a fresh data folder and runs on the UI thread through
 * HeadlessFixture.Dispatch. Work the view models start without awaiting is waited out with
 * UntilAsync polling.
 */
using System.Reactive.Linq;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.VisualTree;
using TeldaNor.Core.Catalog;
using TeldaNor.Core.Enums;
using TeldaNor.Core.Scripts;
using TeldaNor.Desktop;
using TeldaNor.Desktop.Catalog;
using TeldaNor.Desktop.Navigation;
using TeldaNor.Desktop.Notifications;
using TeldaNor.Desktop.ViewModels;

namespace TeldaNor.Tests;

/// <summary>
/// Shares the single headless session and runs one at a time with the other tests that set
/// process-wide variables, which ProgramServices does for XDG_DATA_HOME and TELDANOR_*.
/// </summary>
[Collection(HeadlessCollection.Name)]
public class CatalogViewModelTests(HeadlessFixture headless)
{
    [Fact]
    public Task RenamedLibraryOpensUnderItsNewName() => headless.Dispatch(async () =>
    {
        await using var services = new ProgramServices();
        var session = services.Get<CatalogSession>();
        var navigation = services.Get<INavigationService>();
        session.SetTeam(DefaultCatalog.TeamId, DefaultCatalog.TeamName);
        // Choosing the default team and then its libraries makes the browser's Folders list
        // libraries; the test expects exactly one row to appear.
        session.ShowLibraries();
        navigation.NavigateTo<CatalogBrowserViewModel>();
        var browser = Assert.IsType<CatalogBrowserViewModel>(navigation.CurrentViewModel);
        // The browser fills Folders asynchronously after navigation, so the count is polled rather
        // than read at once.
        await HeadlessFixture.UntilAsync(() => browser.Folders.Count == 1);

        var row = browser.Folders[0];
        row.BeginRenameCommand!.Execute(null);
        row.DraftName = "Tooling";
        row.CommitCommand!.Execute(null);
        // The commit reloads Folders with new row objects, so the wait also requires a different
        // first row; a count of one alone is true at once because the old row already makes it
        // one.
        await HeadlessFixture.UntilAsync(() => browser.Folders.Count == 1 && browser.Folders[0] != row);
        browser.Folders[0].OpenCommand!.Execute(null);

        // The session takes its library name from the reloaded row that was opened, so it must
        // show the new name.
        Assert.Equal("Tooling", session.LibraryName);
    });

    [Fact]
    public Task AfterSaveTheEditorShowsTheSavedVersionAndTheNextSaveKeepsItsContent() => headless.Dispatch(async () =>
    {
        await using var services = new ProgramServices();
        var scripts = services.Get<IScriptService>();
        var script = await scripts.CreateAsync(
            new NewScriptRequest { Name = "hello.py", ScriptType = ScriptType.Python, Content = "print(1)" });
        var navigation = services.Get<INavigationService>();
        navigation.NavigateToEditScript(script.Id);
        var editor = Assert.IsType<EditScriptViewModel>(navigation.CurrentViewModel);
        // The editor loads the script's content asynchronously after navigation.
        await HeadlessFixture.UntilAsync(() => editor.Content == "print(1)");

        editor.Content = "print(2)";
        await editor.SaveCommand.Execute();
        // The created script is version 1, so saving changed text makes version 2, and the editor
        // must select it while keeping the text it showed.
        Assert.Equal((2, "print(2)"), (editor.SelectedVersionNumber, editor.Content));

        // Only the tags change here, yet the save still makes version 3, and the stored content
        // must remain "print(2)" rather than be reset or blanked.
        editor.TagsText = "demo";
        await editor.SaveCommand.Execute();
        var saved = (await scripts.GetByIdAsync(script.Id))!.CurrentVersion!;
        Assert.Equal((3, "print(2)"), (saved.VersionNumber, saved.Content));

        // Setting an older version as default keeps the editor's unsaved text for it.
        editor.SelectedVersionNumber = 1;
        editor.Content = "print(0)";
        await editor.SetAsDefaultCommand.Execute();
        Assert.Equal((1, "print(0)"), (editor.SelectedVersionNumber, editor.Content));
        // The script's stored current version follows the set-as-default choice back to 1.
        Assert.Equal(1, (await scripts.GetByIdAsync(script.Id))!.CurrentVersion!.VersionNumber);
    });

    [Fact]
    public Task TypingAfterAPickedSuggestionKeepsTheTypedText() => headless.Dispatch(async () =>
    {
        await using var services = new ProgramServices();
        await services.Get<IScriptService>().CreateAsync(
            new NewScriptRequest { Name = "hello.sh", ScriptType = ScriptType.Bash, Content = "echo hi" });
        var viewModel = services.Get<MainWindowViewModel>();
        await viewModel.LoadScriptsAsync();
        var window = services.Get<MainWindow>();
        window.Show();
        // The main window holds a single AutoCompleteBox, so Single finds the search box.
        var box = window.GetVisualDescendants().OfType<AutoCompleteBox>().Single();

        // Picking the loaded script fills the box with it; the text box inside is then focused and
        // fully selected, so the typed "h" replaces that text.
        box.SelectedItem = viewModel.Scripts.Single();
        var text = box.GetVisualDescendants().OfType<TextBox>().First();
        text.Focus();
        text.SelectAll();
        window.KeyTextInput("h");

        // Both the control and the bound SearchText must hold only the typed "h", not the picked
        // suggestion's text.
        Assert.Equal(("h", "h"), (box.Text, viewModel.SearchText));
        window.Hide();
    });
}
