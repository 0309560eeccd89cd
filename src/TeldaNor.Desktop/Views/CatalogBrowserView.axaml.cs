/*
 * Code-behind for the catalog browser's inline name editor: the text box takes focus with its
 * whole text selected once it joins the visual tree, and Enter or Escape runs the bound folder
 * item's commit or cancel command.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace TeldaNor.Desktop.Views;

public partial class CatalogBrowserView : UserControl
{
    public CatalogBrowserView()
    {
        InitializeComponent();
    }

    private void OnNameEditorAttached(object? sender, VisualTreeAttachmentEventArgs e)
    {
        if (sender is not TextBox textBox)
        {
            return;
        }

        textBox.Focus();
        textBox.CaretIndex = textBox.Text?.Length ?? 0;
        textBox.SelectAll();
    }

    private void OnNameEditorKeyDown(object? sender, KeyEventArgs e)
    {
        // Keys are ignored unless the editor is bound to a CatalogFolderItem.
        if (sender is not TextBox textBox || textBox.DataContext is not TeldaNor.Desktop.ViewModels.CatalogFolderItem folder)
        {
            return;
        }

        if (e.Key == Key.Enter)
        {
            folder.CommitCommand.Execute(null);
            // Marking the key handled keeps Enter from bubbling to parent controls.
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Escape)
        {
            folder.CancelCommand.Execute(null);
            e.Handled = true;
        }
    }
}
