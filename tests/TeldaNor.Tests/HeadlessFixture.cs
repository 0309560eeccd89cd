using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using ReactiveUI.Avalonia;
using TeldaNor.Desktop;

namespace TeldaNor.Tests;

/// <summary>
/// One headless Avalonia session running the program's own <see cref="App"/>, started once for
/// every test that touches Avalonia or ReactiveUI view models: Avalonia allows one application
/// per process, and bound state may only change on its UI thread.
/// </summary>
public sealed class HeadlessFixture : IDisposable
{
    public HeadlessUnitTestSession Session { get; } =
        HeadlessUnitTestSession.StartNew(typeof(HeadlessFixture), AvaloniaTestIsolationLevel.PerAssembly);

    /// <summary>
    /// The classic desktop lifetime the program runs under, never started; App's hand-over and the
    /// lifetime host attach to it. Explicit shutdown, as the program sets it, so no closed window
    /// ends the session.
    /// </summary>
    public static ClassicDesktopStyleApplicationLifetime Desktop { get; } =
        new() { ShutdownMode = ShutdownMode.OnExplicitShutdown };

    /// <summary>
    /// The session's entry point: Program's builder with the headless platform in place of the
    /// desktop one.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<DesktopApp>()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions())
            .UseReactiveUI(_ => { });

    /// <summary>
    /// Runs the test body on the session's UI thread and waits until it and its awaits finish.
    /// </summary>
    public Task Dispatch(Func<Task> action)
        => Session.Dispatch(async () =>
        {
            await action();
            return true;
        }, CancellationToken.None);

    /// <summary>
    /// Waits, at most five seconds, for a view model's or window's fire-and-forget work to land.
    /// </summary>
    public static async Task UntilAsync(Func<bool> condition)
    {
        for (var wait = 0; !condition(); wait++)
        {
            if (wait == 200)
            {
                throw new TimeoutException("The view model did not reach the expected state.");
            }

            await Task.Delay(25);
        }
    }

    public void Dispose() => Session.Dispose();

    /// <summary>
    /// The program's App, handed the desktop lifetime while it registers its services: the session
    /// sets the app up on its own thread, and the lifetime can be set only until then.
    /// </summary>
    private sealed class DesktopApp : App
    {
        public override void RegisterServices()
        {
            ApplicationLifetime = Desktop;
            base.RegisterServices();
        }
    }
}

/// <summary>
/// Also holds every test that sets a process-wide variable (PATH, XDG_DATA_HOME, TELDANOR_*), so
/// that they run one after another and alone, and no other test sees a changed variable.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class HeadlessCollection : ICollectionFixture<HeadlessFixture>
{
    public const string Name = "Headless";
}
