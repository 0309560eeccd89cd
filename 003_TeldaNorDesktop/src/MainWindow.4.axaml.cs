using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using TeldaNor.Desktop.Services;

namespace TeldaNor.Desktop;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        DataContext = App.GetRequiredService<ViewModels.MainWindowViewModel>();
        
        // Setup system tray
        SystemTrayService.Initialize(App.QuickCaptureService, App.NotificationService);
        
        // Check if started in quick capture mode
        var args = Environment.GetCommandLineArgs();
        // Exact argument match only, so "--quick-capture=true" does not count.
        if (args.Contains("--quick-capture"))
        {
            // Posted at Loaded priority so quick capture opens once the main window has loaded,
            // not from inside the constructor.
            Dispatcher.UIThread.Post(async () => 
            {
                await App.QuickCaptureService.ShowQuickCaptureAsync();
            }, DispatcherPriority.Loaded);
        }
    }
}
