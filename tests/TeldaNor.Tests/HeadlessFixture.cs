using System.Reflection;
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
    {
        var builder = AppBuilder.Configure<App>()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions())
            .UseReactiveUI(_ => { });
        // SetupWithLifetime would set the app up here and now, but the session sets it up on its
        // own thread; so the lifetime goes into the field SetupWithLifetime fills.
        typeof(AppBuilder).GetField("_lifetime", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(builder, Desktop);
        return builder;
    }

    /// <summary>
    /// Runs the test body on the session's UI thread and waits until it and its awaits finish.
    /// </summary>
    public Task Dispatch(Func<Task> action)
        => Session.Dispatch(async () =>
        {
            await action();
            return true;
        }, CancellationToken.None);

    public void Dispose() => Session.Dispose();
}

[CollectionDefinition(Name)]
public sealed class HeadlessCollection : ICollectionFixture<HeadlessFixture>
{
    public const string Name = "Headless";
}
