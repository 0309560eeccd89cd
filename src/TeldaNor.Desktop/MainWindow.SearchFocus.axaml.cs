/*
 * Focuses an AutoCompleteBox's inner TextBox and selects all its text on the UI dispatcher, or
 * focuses the box itself when its visual tree holds no TextBox.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace TeldaNor.Desktop
{
    public partial class MainWindow : Window
    {
        private void FocusSearchBox(AutoCompleteBox box)
        {
            // Posting defers the lookup, so work already queued at higher priority runs first.
            Dispatcher.UIThread.Post(() =>
            {
                if (box.FindDescendantOfType<TextBox>() is { } textBox)
                {
                    textBox.Focus();
                    textBox.SelectAll();
                }
                else
                {
                    box.Focus();
                }
            }, DispatcherPriority.Input);
        }
    }
}
