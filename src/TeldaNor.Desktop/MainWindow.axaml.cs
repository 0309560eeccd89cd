/*
 * The window routes closing through the app lifetime host and adds a find shortcut for the script
 * search box. When the host refuses a close, the window stays open and the app goes to the
 * background instead. A tunnelling key handler catches Ctrl+F or Cmd+F and moves focus into the
 * search box's inner text box on a later dispatch. Enter in the search box runs the view model's
 * search unless the open drop-down has a script selected.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TeldaNor.Core.Scripts;
using TeldaNor.Desktop.Lifecycle;
using TeldaNor.Desktop.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace TeldaNor.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// This is null when the parameterless constructor is used, so OnClosing then looks the host up
    /// in the service provider.
    /// </summary>
    private readonly AppLifetimeHost? _lifetime;

    public MainWindow()
    {
        InitializeComponent();
        InitializeLayout();
        AttachShortcuts();
    }

    public MainWindow(MainWindowViewModel viewModel, AppLifetimeHost lifetime)
    {
        InitializeComponent();
        InitializeLayout();
        DataContext = viewModel;
        _lifetime = lifetime;
        AttachShortcuts();
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        var lifetime = _lifetime ?? Program.Services?.GetService<AppLifetimeHost>();
        if (lifetime is null || lifetime.ShouldAllowWindowClose(e.CloseReason))
        {
            base.OnClosing(e);
            return;
        }

        // The close is cancelled before base handling, so Closing listeners see it as cancelled;
        // the lifetime host then moves the app to the background.
        e.Cancel = true;
        base.OnClosing(e);
        lifetime.ExitToBackgroundAsync();
    }

    private void AttachShortcuts()
    {
        // Tunnel routing lets the window see the shortcut before the focused child, such as a text
        // box, can consume it.
        AddHandler(InputElement.KeyDownEvent, OnWindowKeyDown, RoutingStrategies.Tunnel);
    }

    private void OnWindowKeyDown(object? sender, KeyEventArgs e)
    {
        if (!IsFindShortcut(e))
        {
            return;
        }

        FocusSearchBox();
        e.Handled = true;
    }

    private static bool IsFindShortcut(KeyEventArgs e)
    {
        if (e.Key != Key.F)
        {
            return false;
        }

        // Accept Ctrl+F (Windows/Linux) or Cmd+F (macOS).
        var modifiers = e.KeyModifiers & (KeyModifiers.Alt | KeyModifiers.Control | KeyModifiers.Shift | KeyModifiers.Meta);
        // Masking drops unrelated flags, but Ctrl+Shift+F leaves Control|Shift, which matches
        // neither case and is rejected.
        return modifiers == KeyModifiers.Control || modifiers == KeyModifiers.Meta;
    }

    private void FocusSearchBox()
    {
        var picker = this.FindControl<AutoCompleteBox>("ScriptSearchBox");
        if (picker is null)
        {
            return;
        }

        // Defer focus to the next input dispatch so the window is fully
        // activated before we steal focus from whatever currently holds it.
        Dispatcher.UIThread.Post(() =>
        {
            // Focusing and selecting the inner text box lets the user type straight over the
            // previous query.
            var innerTextBox = picker.FindDescendantOfType<TextBox>();
            if (innerTextBox is not null)
            {
                innerTextBox.Focus();
                innerTextBox.SelectAll();
            }
            else
            {
                picker.Focus();
            }
        }, DispatcherPriority.Input);
    }

    private void OnSearchKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || sender is not AutoCompleteBox picker)
        {
            return;
        }

        // When Enter picks a script from the open list, the box handles it itself and no search is
        // run.
        if (picker.IsDropDownOpen && picker.SelectedItem is ScriptOverview)
        {
            return;
        }

        if (DataContext is MainWindowViewModel vm)
        {
            vm.Search();
            picker.IsDropDownOpen = false;
            e.Handled = true;
        }
    }
}
