/*
 * Builds and shows the desktop app's dialogs, popups and toasts entirely in code. ShowAsync opens
 * no window: it folds title and message into one toast line and takes its severity from the
 * title's wording. The input dialogs each build a panel of controls and hand it to ShowInputAsync.
 * ShowInputAsync appends Cancel/OK buttons, calls a getResult delegate on OK, and keeps the window
 * open while that delegate returns null. Modal windows go through ShowDialogAsync, which parents
 * them to the classic-desktop main window and throws when there is none. The run-output methods
 * bind a RunOutputSession to a RunOutputPanel, either filled once or streamed while a command
 * runs.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using TeldaNor.Core.Enums;
using TeldaNor.Desktop.Notifications;
using TeldaNor.Desktop.Preferences;
using TeldaNor.Desktop.ViewModels;
using TeldaNor.Desktop.Views;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace TeldaNor.Desktop.Dialogs;

/// <summary>
/// Holds no fields; each call builds fresh controls, and the only shared state it reads is the
/// static Program.Services.
/// </summary>
public static class MessageBox
{
    /// <summary>
    /// The returned task is already completed, so awaiting it does not wait for the toast. If
    /// Program.Services is null or no IToastService is registered, the message is dropped without
    /// error.
    /// </summary>
    public static Task ShowAsync(string title, string message)
    {
        // A title of "Save failed" contains "fail" and gives ToastKind.Error, while "Saved" gives
        // ToastKind.Success.
        var kind = LooksLikeError(title) ? ToastKind.Error : ToastKind.Success;
        Program.Services?.GetService<IToastService>()?.Show(FormatToast(title, message), kind);
        return Task.CompletedTask;
    }

    // Scrollback panel for long-running commands. Wrapped in a bordered dialog so
    // the popup matches our dark chrome.
    public static async Task ShowRunOutputAsync(string title, string message)
    {
        // The session is filled in one step rather than streamed. It is disposed only after the
        // awaited dialog below has closed.
        using var session = new RunOutputSession(ResolveTimestampColor());
        session.Complete(title, message);

        var panel = new RunOutputPanel
        {
            DataContext = session,
            AllowPopOut = false
        };

        var content = new Border
        {
            Background = new SolidColorBrush(Color.Parse("#111111")),
            Padding = new Avalonia.Thickness(16),
            Child = panel
        };

        var window = CreateWindow(title, 680, 440, content);
        window.Background = new SolidColorBrush(Color.Parse("#111111"));

        // Completes when the user closes the modal window, so the method's caller is held until
        // then.
        await ShowDialogAsync(window, "Failed to show run output. Main window is null.");
    }

    // Run execute with a live-streaming RunOutputPanel attached to a secondary
    // window. finishedTitle computes the post-success heading; emptyFallback
    // covers the case where execute produced no output. Cancellation rethrows
    // OperationCanceledException to the caller (the window already shows the
    // cancelled state).
    public static async Task<T> RunWithLiveOutputAsync<T>(
        Func<IProgress<string>, CancellationToken, Task<T>> execute,
        Func<T, string> finishedTitle,
        Func<T, string>? emptyFallback = null)
    {
        // The window is shown before execute begins so the user gets
        // immediate feedback while commands are launching.
        // Disposed when the method returns or throws, while the window may still be open and bound
        // to it.
        using var session = new RunOutputSession(ResolveTimestampColor());
        // Both the session heading and the window title start as "Running…" and are replaced in
        // one of the three branches below.
        session.Begin("Running…");

        var panel = new RunOutputPanel
        {
            DataContext = session,
            AllowPopOut = false
        };

        var content = new Border
        {
            Background = new SolidColorBrush(Color.Parse("#111111")),
            Padding = new Avalonia.Thickness(16),
            Child = panel
        };

        // This window is not opened through ShowDialogAsync, so unlike the other dialogs it does
        // not need a main window to exist.
        var window = SecondaryWindows.Create("Running…", content, 680d, 440d, 480d, 280d);
        window.Background = new SolidColorBrush(Color.Parse("#111111"));
        // Routed through Dispatcher.UIThread so the method can be called from a non-UI thread and
        // still create and show the window on the UI thread.
        await Dispatcher.UIThread.InvokeAsync(
            () => SecondaryWindows.Show(window),
            DispatcherPriority.Input);

        try
        {
            // Lines reported through session.Progress reach the bound panel. A cancellation
            // through session.CancellationToken surfaces here as OperationCanceledException.
            var result = await execute(session.Progress, session.CancellationToken);
            // finishedTitle is inside the try, so an exception it throws is shown as "Run failed"
            // and rethrown, just like a failure of execute.
            var title = finishedTitle(result);
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                window.Title = title;
                // emptyFallback is called after every successful run, whatever the output was;
                // when it is omitted, Complete receives null.
                session.Complete(title, emptyFallback?.Invoke(result));
            });
            return result;
        }
        catch (OperationCanceledException)
        {
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                window.Title = "Run cancelled";
                session.Complete("Run cancelled", null);
            });
            // Because this clause comes before the general catch, a cancellation, including
            // TaskCanceledException, is shown as cancelled rather than failed. The bare throw
            // keeps the original stack trace.
            throw;
        }
        catch
        {
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                window.Title = "Run failed";
                session.Fail("Run failed");
            });
            throw;
        }
    }

    // Reads the user's highlight setting straight from the static
    // Program.Services.
    private static Color ResolveTimestampColor()
    {
        // Program.Services is null when no container has been built, for example at design time.
        if (Program.Services is { } services)
        {
            // GetRequiredService throws if UiPreferences is not registered, unlike the tolerant
            // GetService lookup in ShowAsync.
            return services.GetRequiredService<UiPreferences>().TimestampHighlightColor;
        }
        // Design-time / no-DI fallback.
        return HighlightColor.Default;
    }

    /// <summary>
    /// Appends the button row as the last child of the caller's panel and makes that panel the
    /// window content. Returns default when the user cancels or closes the window from its title
    /// bar.
    /// </summary>
    public static async Task<TResult?> ShowInputAsync<TResult>(
        string title,
        StackPanel contentPanel,
        Func<TResult?> getResult,
        double width = 400,
        double height = 200)
    {
        // For an unconstrained generic, TResult? on a value type is just TResult. A cancelled call
        // with TResult = int therefore returns 0, while PickCatalogLocationAsync passes Guid? and
        // gets null.
        TResult? result = default;

        var okButton = CreateButton(
            content: "OK",
            horizontalAlignment: HorizontalAlignment.Right);

        var cancelButton = CreateButton(
            content: "Cancel",
            horizontalAlignment: HorizontalAlignment.Stretch);

        // The buttons are added left to right, so OK ends up rightmost.
        var buttonsPanel = CreateButtonsPanel(cancelButton, okButton);

        contentPanel.Children.Add(buttonsPanel);

        var window = CreateWindow(title, width, height, contentPanel);

        okButton.Click += (_, _) =>
        {
            var newResult = getResult();
            // A null from getResult means the input was rejected; the window stays open and
            // getResult is expected to have shown the error. For non-nullable value types this
            // branch never runs.
            if (newResult == null)
                return;

            result = newResult;
            window.Close();
        };

        cancelButton.Click += (_, _) =>
        {
            window.Close();
        };

        await ShowDialogAsync(window, "Failed to show input box. Main window is null.");

        return result;
    }

    private static Window CreateWindow(string title, double width, double height, Control content)
    {
        return new Window
        {
            Title = title,
            Width = width,
            Height = height,
            Content = content
        };
    }

    private static async Task ShowDialogAsync(Window window, string errorMessage)
    {
        // ShowDialog makes the window modal to the main window and completes when the window
        // closes.
        await window.ShowDialog(GetMainWindow(errorMessage));
    }

    /// <summary>
    /// Throws with the caller's message when the app is not running under a classic desktop
    /// lifetime, or before a main window has been set.
    /// </summary>
    private static Window GetMainWindow(string errorMessage)
    {
        if (Application.Current?.ApplicationLifetime
            is not IClassicDesktopStyleApplicationLifetime lifetime
            || lifetime.MainWindow is null)
        {
            throw new NullReferenceException(errorMessage);
        }

        return lifetime.MainWindow;
    }

    private static TextBlock CreateMessageText(string message)
    {
        return new()
        {
            Text = message,
            Margin = new Thickness(20),
            TextWrapping = Avalonia.Media.TextWrapping.Wrap
        };
    }

    /// <summary>
    /// Returns the trimmed name, so an entry of "  build  " yields "build". A whitespace-only entry
    /// shows "Name is required." and keeps the dialog open, and cancelling returns null.
    /// </summary>
    public static async Task<string?> AskNameAsync(
        string title,
        string placeholder,
        string? initialValue = null)
    {
        var textBox = CreateTextBox(placeholder);
        // Only a non-empty initialValue is copied into the box; null or "" leaves the placeholder
        // visible.
        if (!string.IsNullOrEmpty(initialValue))
        {
            textBox.Text = initialValue;
        }

        var errorText = CreateErrorText();

        var contentPanel = CreateInputPanel(
            textBox,
            errorText
        );

        return await ShowInputAsync(
            title,
            contentPanel,
            () =>
            {
                if (!ValidateRequiredTextBox(
                    textBox,
                    errorText,
                    "Name is required."))
                    return null;

                // Text is non-null here, because ValidateRequiredTextBox returns true only for
                // non-whitespace text.
                return textBox.Text!.Trim();
            }
        );
    }

    // Used by the script editor's Generate parameter action. The "Sensitive"
    // checkbox sets the generated parameter's IsSensitive flag. Returns null
    // on cancel.
    public static async Task<GeneratedParameter?> AskParameterAsync(
        string title,
        string placeholder,
        string? initialValue = null)
    {
        var textBox = CreateTextBox(placeholder);
        if (!string.IsNullOrEmpty(initialValue))
        {
            textBox.Text = initialValue;
        }

        // IsChecked is a nullable bool, so the comparison with true below maps both unchecked and
        // indeterminate to false.
        var sensitiveBox = new CheckBox
        {
            Content = "Sensitive — hide this value. A key phrase will unlock it later.",
            Margin = new Thickness(10, 0, 10, 8)
        };

        var errorText = CreateErrorText();

        var contentPanel = CreateInputPanel(textBox, sensitiveBox, errorText);

        // The extra height of 280 makes room for the checkbox row above the buttons.
        return await ShowInputAsync(
            title,
            contentPanel,
            () =>
            {
                if (!ValidateRequiredTextBox(
                    textBox,
                    errorText,
                    "Name is required."))
                    return null;

                return new GeneratedParameter(
                    Name: textBox.Text!.Trim(),
                    IsSensitive: sensitiveBox.IsChecked == true
                );
            },
            height: 280
        );
    }

    /// <summary>
    /// Returns true only when the confirm button was clicked. Cancel or closing the window from its
    /// title bar returns false.
    /// </summary>
    public static async Task<bool> ConfirmAsync(string title, string message, string confirmLabel = "Delete")
    {
        var confirmed = false;

        var confirmButton = CreateButton(confirmLabel, 96, HorizontalAlignment.Right);
        var cancelButton = CreateButton("Cancel", 80, HorizontalAlignment.Stretch);
        var buttonsPanel = CreateButtonsPanel(cancelButton, confirmButton);

        var contentPanel = new StackPanel();
        contentPanel.Children.Add(CreateMessageText(message));
        contentPanel.Children.Add(buttonsPanel);
        var window = CreateWindow(title, 480, 260, contentPanel);

        confirmButton.Click += (_, _) =>
        {
            confirmed = true;
            window.Close();
        };
        cancelButton.Click += (_, _) =>
        {
            window.Close();
        };

        await ShowDialogAsync(window, "Failed to show confirmation. Main window is null.");

        return confirmed;
    }

    /// <summary>
    /// Public so callers can build their own panels for ShowInputAsync from the same pieces.
    /// </summary>
    public static TextBox CreateTextBox(string placeholder)
    {
        return new TextBox
        {
            PlaceholderText = placeholder,
            Margin = new Thickness(10)
        };
    }

    /// <summary>
    /// Stays hidden until ShowValidationError sets its text and makes it visible.
    /// </summary>
    public static TextBlock CreateErrorText()
    {
        return new TextBlock
        {
            Foreground = Brushes.Red,
            Margin = new Thickness(10, 0, 10, 5),
            IsVisible = false
        };
    }

    /// <summary>
    /// SelectedIndex 0 preselects the first ScriptType value in declaration order.
    /// </summary>
    public static ComboBox CreateScriptTypeDropDown()
    {
        return new ComboBox
        {
            ItemsSource = Enum.GetValues(typeof(ScriptType)),
            SelectedIndex = 0,
            Margin = new Thickness(10)
        };
    }

    private static Button CreateButton(string content, double width = 80, HorizontalAlignment horizontalAlignment = HorizontalAlignment.Stretch)
    {
        return new()
        {
            Content = content,
            Width = width,
            Margin = new Thickness(5),
            HorizontalAlignment = horizontalAlignment
        };
    }

    private static StackPanel CreateButtonsPanel(params Button[] buttons)
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right
        };

        foreach (var button in buttons)
        {
            panel.Children.Add(button);
        }

        return panel;
    }

    public static StackPanel CreateInputPanel(params Control[] controls)
    {
        var panel = new StackPanel();
        foreach (var control in controls)
        {
            panel.Children.Add(control);
        }
        return panel;
    }

    /// <summary>
    /// Text of "  " counts as empty: the error is shown and false is returned. Any other text
    /// clears a previously shown error and returns true.
    /// </summary>
    public static bool ValidateRequiredTextBox(
        TextBox textBox,
        TextBlock errorText,
        string errorMessage)
    {
        if (!string.IsNullOrWhiteSpace(textBox.Text))
        {
            ClearValidationError(textBox, errorText);
            return true;
        }

        ShowValidationError(textBox, errorText, errorMessage);
        return false;
    }

    private static void ShowValidationError(
        TextBox textBox,
        TextBlock errorText,
        string errorMessage)
    {
        errorText.Text = errorMessage;
        errorText.IsVisible = true;

        // Checking first keeps the "invalid" class from being added twice, so the single Remove in
        // ClearValidationError clears it.
        if (!textBox.Classes.Contains("invalid"))
        {
            textBox.Classes.Add("invalid");
        }

        textBox.Focus();
    }

    private static void ClearValidationError(
        TextBox textBox,
        TextBlock errorText)
    {
        errorText.IsVisible = false;
        textBox.Classes.Remove("invalid");
    }
    /// <summary>
    /// SelectedIndex 0 preselects the first item of the source.
    /// </summary>
    public static ComboBox CreateComboBox(IEnumerable itemsSource)
    {
        return new ComboBox
        {
            ItemsSource = itemsSource,
            SelectedIndex = 0,
            Margin = new Thickness(10)
        };
    }

    /// <summary>
    /// For a reference type T, a selection that is not a T gives null and keeps the dialog open.
    /// For a value type T, OK closes the dialog with default(T) instead.
    /// </summary>
    public static async Task<T?> PickAsync<T>(string title, IEnumerable itemsSource)
    {
        var comboBox = CreateComboBox(itemsSource);

        var contentPanel = CreateInputPanel(comboBox);

        return await ShowInputAsync(
            title,
            contentPanel,
            () =>
                comboBox.SelectedItem is T item
                    ? item
                    : default,
            height: 200
        );
    }

    /// <summary>
    /// Walks team, library and notebook combo boxes that cascade from one another. Returns the
    /// chosen notebook's Id, or null on cancel; an empty tree returns null without showing
    /// anything.
    /// </summary>
    public static async Task<Guid?> PickCatalogLocationAsync(IReadOnlyList<TeldaNor.Core.Catalog.TeamTree> tree, Guid? currentNotebookId = null)
    {
        if (tree.Count == 0) return null;

        TeldaNor.Core.Catalog.TeamTree? currentTeam = null;
        TeldaNor.Core.Catalog.LibraryTree? currentLibrary = null;
        TeldaNor.Core.Catalog.NotebookTree? currentNotebook = null;
        // Finds the team and library that contain currentNotebookId. When the id is null the
        // predicate is always false and all three stay null; when ids repeat, the first match
        // wins.
        foreach (var team in tree)
        {
            foreach (var library in team.Libraries)
            {
                var match = library.Notebooks.FirstOrDefault(item => currentNotebookId is Guid id && item.Id == id);
                if (match is not null)
                {
                    currentTeam = team;
                    currentLibrary = library;
                    currentNotebook = match;
                    break;
                }
            }
            if (currentNotebook is not null) break;
        }

        var teamBox = CreateComboBox(tree);
        teamBox.HorizontalAlignment = HorizontalAlignment.Stretch;
        var libraryBox = CreateComboBox(Array.Empty<TeldaNor.Core.Catalog.LibraryTree>());
        libraryBox.HorizontalAlignment = HorizontalAlignment.Stretch;
        var notebookBox = CreateComboBox(Array.Empty<TeldaNor.Core.Catalog.NotebookTree>());
        notebookBox.HorizontalAlignment = HorizontalAlignment.Stretch;

        // When the chosen team holds the current notebook, its library is reselected; otherwise
        // the library flagged IsDefault is chosen, else the first library. A team with no
        // libraries leaves the selection null.
        void RefreshLibraries()
        {
            if (teamBox.SelectedItem is not TeldaNor.Core.Catalog.TeamTree team)
            {
                libraryBox.ItemsSource = Array.Empty<TeldaNor.Core.Catalog.LibraryTree>();
                libraryBox.SelectedItem = null;
                return;
            }

            libraryBox.ItemsSource = team.Libraries;
            // Suppose the current notebook lives in library L2 of team A. Switching to team B
            // selects B's default library, and switching back to A reselects L2.
            libraryBox.SelectedItem = currentTeam is not null && team.Id == currentTeam.Id
                ? team.Libraries.FirstOrDefault(item => item.Id == currentLibrary?.Id)
                : team.Libraries.FirstOrDefault(item => item.IsDefault)
                    ?? team.Libraries.FirstOrDefault();
        }

        void RefreshNotebooks()
        {
            if (libraryBox.SelectedItem is not TeldaNor.Core.Catalog.LibraryTree library)
            {
                notebookBox.ItemsSource = Array.Empty<TeldaNor.Core.Catalog.NotebookTree>();
                notebookBox.SelectedItem = null;
                return;
            }

            notebookBox.ItemsSource = library.Notebooks;
            notebookBox.SelectedItem = currentLibrary is not null && library.Id == currentLibrary.Id
                ? library.Notebooks.FirstOrDefault(item => item.Id == currentNotebook?.Id)
                : library.Notebooks.FirstOrDefault(item => item.IsDefault)
                    ?? library.Notebooks.FirstOrDefault();
        }

        // The handlers are attached before the initial selection, so changing the library
        // selection inside RefreshLibraries also refreshes the notebooks.
        teamBox.SelectionChanged += (_, _) => RefreshLibraries();
        libraryBox.SelectionChanged += (_, _) => RefreshNotebooks();
        // The tree is known to be non-empty here, so tree[0] is a valid last fallback after the
        // current team and the default team.
        teamBox.SelectedItem = currentTeam ?? tree.FirstOrDefault(item => item.IsDefault) ?? tree[0];
        // These explicit calls fill both lower boxes even if the assignment above raises no
        // SelectionChanged, which can happen when SelectedIndex 0 had already selected the same
        // team.
        RefreshLibraries();
        RefreshNotebooks();

        var contentPanel = CreateInputPanel(
            FieldLabel("Team"),
            teamBox,
            FieldLabel("Library"),
            libraryBox,
            FieldLabel("Notebook"),
            notebookBox
        );

        // A library with no notebooks leaves the selection null, so getResult returns null and OK
        // cannot close the dialog.
        return await ShowInputAsync(
            "Move script",
            contentPanel,
            () => (notebookBox.SelectedItem as TeldaNor.Core.Catalog.NotebookTree)?.Id,
            width: 440,
            height: 360
        );
    }

    /// <summary>
    /// ("Saved", "") gives "Saved". ("Export failed", "disk full") gives "Export failed: disk
    /// full". ("Export failed", "Export failed: disk full") returns the message unchanged. Null
    /// arguments are treated as empty.
    /// </summary>
    private static string FormatToast(string title, string message)
    {
        title = (title ?? string.Empty).Trim();
        message = (message ?? string.Empty).Trim();
        if (title.Length == 0) return message;
        if (message.Length == 0) return title;
        // Avoid "Title: Title: ..." when a caller folds the title into the
        // message anyway.
        if (message.StartsWith(title, StringComparison.OrdinalIgnoreCase)) return message;
        return $"{title}: {message}";
    }

    // Heuristic to pick the toast severity from the title's wording.
    private static bool LooksLikeError(string title)
    {
        // A case-insensitive substring match, so "Upload FAILED" and "Network error" both count as
        // errors.
        return title.Contains("fail", StringComparison.OrdinalIgnoreCase)
            || title.Contains("could not", StringComparison.OrdinalIgnoreCase)
            || title.Contains("error", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The top margin separates each label from the control above it, while the other sides match
    /// the 10-pixel inset of the input controls.
    /// </summary>
    internal static TextBlock FieldLabel(string text)
    {
        return new TextBlock { Text = text, Margin = new Thickness(10, 8, 10, 0) };
    }
}

// Immutable result returned from MessageBox.AskParameterAsync.
public sealed record GeneratedParameter(string Name, bool IsSensitive);
