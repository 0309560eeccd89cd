using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Microsoft.Extensions.DependencyInjection;
using TeldaNor.Desktop.Lifecycle;

namespace TeldaNor.Desktop;

/// <summary>
/// The Avalonia application: theme, icons and shared styles, and the hand-over from the services
/// Program built to the desktop lifetime.
/// </summary>
public partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    /// <summary>
    /// The main window comes from the services, so it shares their singletons; the lifetime host
    /// takes over closing and quitting and serves the tray icon's commands, and the minimized view's
    /// global shortcut is registered.
    /// Without services (the designer) nothing is shown.
    /// </summary>
    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop && Program.Services is { } services)
        {
            desktop.MainWindow = services.GetRequiredService<MainWindow>();
            var lifetimeHost = services.GetRequiredService<AppLifetimeHost>();
            DataContext = lifetimeHost;
            lifetimeHost.Attach(desktop);
            services.GetRequiredService<MinimizedViewHost>().Start();
        }

        base.OnFrameworkInitializationCompleted();
    }
}
