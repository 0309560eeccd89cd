/*
 * Shows or hides the bottom panel of a three-row grid according to the view model's BottomExpanded
 * flag, and saves the panel's height back into the view model when the panel is resized. It
 * follows DataContext changes and reapplies the row layout when a view model is attached or
 * BottomExpanded changes.
 */
using System;
using System.ComponentModel;
using Avalonia.Controls;
using TeldaNor.Desktop.ViewModels;

namespace TeldaNor.Desktop.Views;

public partial class ScriptView : UserControl
{
    public ScriptView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
        BottomHost.SizeChanged += OnBottomHostSizeChanged;
    }

    private ScriptViewModel? ViewModel => DataContext as ScriptViewModel;

    private ScriptViewModel? _subscribedViewModel;

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        // The earlier view model's handler is removed, so handlers do not pile up and no view
        // model keeps this view.
        if (_subscribedViewModel is not null)
        {
            _subscribedViewModel.PropertyChanged -= OnViewModelPropertyChanged;
        }

        // This is stored even when null, so the next change does not try to unsubscribe an earlier
        // view model a second time.
        _subscribedViewModel = ViewModel;
        if (ViewModel is null)
        {
            return;
        }

        ViewModel.PropertyChanged += OnViewModelPropertyChanged;

        ApplyBottomLayout();
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs args)
    {
        if (args.PropertyName == nameof(ScriptViewModel.BottomExpanded))
        {
            ApplyBottomLayout();
        }
    }

    private void ApplyBottomLayout()
    {
        if (ViewModel is null)
        {
            return;
        }

        var splitterRow = RootLayout.RowDefinitions[1];
        var bottomRow = RootLayout.RowDefinitions[2];

        if (ViewModel.BottomExpanded)
        {
            splitterRow.Height = new GridLength(8);
            bottomRow.MinHeight = 280;
            // The saved height is clamped to the 280 minimum, so a BottomHeight of 150 gives 280
            // and 400 stays 400.
            bottomRow.Height = new GridLength(Math.Max(ViewModel.BottomHeight, 280));
        }
        else
        {
            splitterRow.Height = new GridLength(0);
            bottomRow.MinHeight = 0;
            // When collapsed, the splitter takes no space and the bottom row shrinks to fit its
            // content.
            bottomRow.Height = GridLength.Auto;
        }
    }

    private void OnBottomHostSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        if (ViewModel is not null && ViewModel.BottomExpanded)
        {
            // Heights below the 280 minimum are never saved, so BottomHeight stays at or above the
            // row's MinHeight.
            if (e.NewSize.Height >= 280)
            {
                ViewModel.BottomHeight = e.NewSize.Height;
            }
        }
    }
}
