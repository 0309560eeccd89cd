using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace TeldaNor.Desktop.Dialogs;

public partial class MinimizedWindow : Window
{
    public MinimizedWindow()
    {
        InitializeComponent();
        Chrome.PointerPressed += OnChromePointerPressed;
    }

    public void SetContent(Control content) => Host.Content = content;

    void OnChromePointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        if (IsInteractiveTarget(e.Source)) return;
        BeginMoveDrag(e);
    }

    static bool IsInteractiveTarget(object? source)
    {
        for (var element = source as Avalonia.StyledElement; element is not null; element = element.Parent)
            if (element is TextBox
                        or Button
                        or ComboBox
                        or Expander
                        or Slider
                        or Avalonia.Controls.Primitives.SelectingItemsControl)
                return true;

        return false;
    }
}
