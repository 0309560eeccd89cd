/*
 * Holds the cloud user name and session token and persists both under two keys in the settings
 * store. It raises change notifications so that bindings and the sync observer react. Being signed
 * in needs both values to be non-blank. Sign-out writes empty strings, which LoadAsync reads back
 * as signed out. Values reflect the saved state only after LoadAsync has run.
 */
using ReactiveUI;
using TeldaNor.Core.Preferences;

namespace TeldaNor.Desktop.Cloud;

public sealed class CloudSession : ReactiveObject
{
    private readonly IAppSettingsStore _store;
    private string? _username;
    private string? _token;

    public CloudSession(IAppSettingsStore store) => _store = store;

    /// <summary>
    /// TeldaNor Cloud's address; TELDANOR_CLOUD_URL points it elsewhere (a stand-in).
    /// </summary>
    public string BaseUrl => Environment.GetEnvironmentVariable("TELDANOR_CLOUD_URL") ?? "https://api.cloud-sync.example";

    public string? Username
    {
        get => _username;
        private set
        {
            this.RaiseAndSetIfChanged(ref _username, value);
            // IsSignedIn and DisplayName have no backing field, so every change of either value
            // raises them by hand.
            this.RaisePropertyChanged(nameof(IsSignedIn));
            this.RaisePropertyChanged(nameof(DisplayName));
        }
    }

    public string? Token
    {
        get => _token;
        private set
        {
            this.RaiseAndSetIfChanged(ref _token, value);
            this.RaisePropertyChanged(nameof(IsSignedIn));
            this.RaisePropertyChanged(nameof(DisplayName));
        }
    }

    public bool IsSignedIn => !string.IsNullOrWhiteSpace(Token) && !string.IsNullOrWhiteSpace(Username);
    public string DisplayName => IsSignedIn ? Username! : "Local";

    public async Task LoadAsync()
    {
        Username = await _store.GetAsync("cloud.username");
        Token = await _store.GetAsync("cloud.sessionToken");
    }

    public async Task SignInAsync(string username, string token)
    {
        // Properties change before the store writes are awaited, so listeners see the sign-in even
        // if a write then fails.
        Username = username;
        Token = token;
        await _store.SetAsync("cloud.username", username);
        await _store.SetAsync("cloud.sessionToken", token);
    }

    public async Task SignOutAsync()
    {
        Username = null;
        Token = null;
        await _store.SetAsync("cloud.username", string.Empty);
        await _store.SetAsync("cloud.sessionToken", string.Empty);
    }
}
