using System;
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

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        if (ViewModel is null)
        {
            return;
        }

        // The handler is never removed, so each new view model keeps this view subscribed.
        ViewModel.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName == nameof(ScriptViewModel.BottomExpanded))
            {
                ApplyBottomLayout();
            }
        };

        ApplyBottomLayout();
    }

    private void ApplyBottomLayout()
    {
        if (ViewModel is null)
        {
            return;
        }

        // Rows 1 and 2 of RootLayout are the splitter and the bottom dock; reordering
        // RowDefinitions in the XAML breaks this.
        var splitterRow = RootLayout.RowDefinitions[1];
        var bottomRow = RootLayout.RowDefinitions[2];

        if (ViewModel.BottomExpanded)
        {
            splitterRow.Height = new GridLength(8);
            // 280 is the expanded dock's floor, so a stored height below it is raised to 280.
            bottomRow.MinHeight = 280;
            bottomRow.Height = new GridLength(Math.Max(ViewModel.BottomHeight, 280));
        }
        else
        {
            splitterRow.Height = new GridLength(0);
            bottomRow.MinHeight = 0;
            bottomRow.Height = GridLength.Auto;
        }
    }

    private void OnBottomHostSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        if (ViewModel is not null && ViewModel.BottomExpanded)
        {
            // Only heights of 280 or more are saved, so the collapsed bar's smaller size never
            // replaces the remembered expanded height.
            if (e.NewSize.Height >= 280)
            {
                ViewModel.BottomHeight = e.NewSize.Height;
            }
        }
    }
}
