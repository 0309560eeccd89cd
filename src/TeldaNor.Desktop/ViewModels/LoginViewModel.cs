/*
 * Drives the sign-in page, which offers Google sign-in by default and an email form that switches
 * between signing in and registering. Both paths end the same way: the cloud client returns an
 * email and a token, the shared CloudSession stores them through SignInAsync, and navigation
 * replaces the page with the cloud view, while "continue locally" replaces it with the home view
 * instead. IsBusy blocks overlapping requests, and failures become a single status line through
 * DescribeFailure and SetError, with IsError flagging it as an error. ShowEmailForm and
 * IsRegisterMode together choose the title, subtitle and button texts.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Input;
using TeldaNor.Core.Cloud;
using TeldaNor.Desktop.Cloud;
using TeldaNor.Desktop.Navigation;
using ReactiveUI;

namespace TeldaNor.Desktop.ViewModels;

public sealed class LoginViewModel : ViewModelBase
{
    private readonly ITeldaNorCloudClient _cloud;
    private readonly INavigationService _navigation;
    private readonly GooglePkceSignIn _google;
    private string _email = string.Empty;
    private string _password = string.Empty;
    private string _statusMessage = string.Empty;
    private bool _isError;
    private bool _isBusy;
    private bool _isRegisterMode;
    private bool _showEmailForm;

    public LoginViewModel(
        CloudSession session,
        ITeldaNorCloudClient cloud,
        INavigationService navigation,
        GooglePkceSignIn google)
    {
        Session = session;
        _cloud = cloud;
        _navigation = navigation;
        _google = google;
        // The email is pre-filled from the session's stored username so a returning user only
        // needs the password, and a null username becomes an empty field.
        _email = session.Username ?? string.Empty;

        var googleSignIn = ReactiveCommand.CreateFromTask(GoogleSignInAsync);
        // ReactiveCommand reports failures on ThrownExceptions, and subscribing here turns them
        // into the status message instead of leaving them for ReactiveUI's default exception
        // handler.
        googleSignIn.ThrownExceptions.Subscribe(ex => SetError(DescribeFailure(ex)));
        GoogleSignInCommand = googleSignIn;

        var submit = ReactiveCommand.CreateFromTask(SubmitAsync);
        // SubmitAsync already catches its own failures, so this subscription is a backstop for
        // anything that escapes it.
        submit.ThrownExceptions.Subscribe(ex => SetError(DescribeFailure(ex)));
        SubmitCommand = submit;

        ToggleModeCommand = ReactiveCommand.Create(ToggleMode);
        ToggleEmailFormCommand = ReactiveCommand.Create(ToggleEmailForm);
        // This leaves the session as it is and swaps the login page for the home view.
        ContinueLocallyCommand = ReactiveCommand.Create(
            () => _navigation.NavigateReplace<HomeViewModel>());
    }

    public CloudSession Session { get; }

    public string Email
    {
        get => _email;
        set => this.RaiseAndSetIfChanged(ref _email, value);
    }

    public string Password
    {
        get => _password;
        set => this.RaiseAndSetIfChanged(ref _password, value);
    }

    public string StatusMessage
    {
        get => _statusMessage;
        private set
        {
            this.RaiseAndSetIfChanged(ref _statusMessage, value);
            this.RaisePropertyChanged(nameof(HasStatusMessage));
        }
    }

    public bool IsError
    {
        get => _isError;
        private set => this.RaiseAndSetIfChanged(ref _isError, value);
    }

    public bool HasStatusMessage => !string.IsNullOrWhiteSpace(StatusMessage);

    public bool IsBusy
    {
        get => _isBusy;
        private set => this.RaiseAndSetIfChanged(ref _isBusy, value);
    }

    public bool IsRegisterMode
    {
        get => _isRegisterMode;
        // Title, Subtitle, SubmitLabel and SwitchModeLabel are computed from this flag, so each
        // needs its own change notification.
        private set
        {
            this.RaiseAndSetIfChanged(ref _isRegisterMode, value);
            this.RaisePropertyChanged(nameof(Title));
            this.RaisePropertyChanged(nameof(Subtitle));
            this.RaisePropertyChanged(nameof(SubmitLabel));
            this.RaisePropertyChanged(nameof(SwitchModeLabel));
        }
    }

    public bool ShowEmailForm
    {
        get => _showEmailForm;
        private set
        {
            this.RaiseAndSetIfChanged(ref _showEmailForm, value);
            this.RaisePropertyChanged(nameof(EmailFormToggleLabel));
        }
    }

    public string EmailFormToggleLabel => ShowEmailForm ? "Use Google instead" : "Use email instead";

    /// <summary>
    /// With the email form hidden the title stays "Sign in" in either mode, and with the form shown
    /// and register mode on it reads "Create account".
    /// </summary>
    public string Title =>
        ShowEmailForm
            ? (IsRegisterMode ? "Create account" : "Sign in with email")
            : "Sign in";

    public string Subtitle =>
        ShowEmailForm
            ? (IsRegisterMode
                ? "Use your email and a password of at least 8 characters."
                : "Local/dev email sign-in. Production uses Google.")
            : "Sign in with Google to sync Personal and team catalogs.";

    public string SubmitLabel => IsRegisterMode ? "Create account" : "Sign in";

    public string SwitchModeLabel =>
        IsRegisterMode ? "Already have an account? Sign in" : "Need an account? Create one";

    public ICommand GoogleSignInCommand { get; }

    public ICommand SubmitCommand { get; }

    public ICommand ToggleModeCommand { get; }

    public ICommand ToggleEmailFormCommand { get; }

    public ICommand ContinueLocallyCommand { get; }

    private void ToggleMode()
    {
        IsRegisterMode = !IsRegisterMode;
        this.RaisePropertyChanged(nameof(Title));
        this.RaisePropertyChanged(nameof(Subtitle));
        // Switching mode clears the old message, since an error left over from the other mode
        // would be misleading.
        ClearStatus();
    }

    private void ToggleEmailForm()
    {
        ShowEmailForm = !ShowEmailForm;
        this.RaisePropertyChanged(nameof(Title));
        this.RaisePropertyChanged(nameof(Subtitle));
        ClearStatus();
    }

    private async Task GoogleSignInAsync()
    {
        // Returning early while a request is in flight means a second click cannot start a
        // parallel sign-in.
        if (IsBusy)
        {
            return;
        }

        IsBusy = true;
        ClearStatus();
        try
        {
            var config = await _cloud.GetAuthConfigAsync(Session.BaseUrl);
            // Order matters here: the client id comes from the server's auth config, the Google
            // flow turns it into an authorization, and only the server's exchange of that
            // authorization yields the token the session stores.
            var authorization = await _google.SignInAsync(config.GoogleClientId);
            var result = await _cloud.LoginWithGoogleAsync(Session.BaseUrl, authorization);
            await Session.SignInAsync(result.Email, result.Token);
            _navigation.NavigateReplace<CloudViewModel>();
        }
        finally
        {
            // Resetting IsBusy in finally unlocks the page after success or failure, and the
            // exception still reaches ThrownExceptions for the status line.
            IsBusy = false;
        }
    }

    private async Task SubmitAsync()
    {
        if (IsBusy)
        {
            return;
        }

        try
        {
            await AuthenticateAsync(IsRegisterMode);
        }
        catch (Exception ex)
        {
            SetError(DescribeFailure(ex));
        }
    }

    private async Task AuthenticateAsync(bool register)
    {
        // Validation runs before IsBusy is set, so bad input shows a message without locking the
        // form, and the normalized address rather than the raw text is sent to the server.
        if (!CloudEmail.TryNormalize(Email, out var address, out var emailError))
        {
            SetError(emailError ?? "Enter a valid email address.");
            return;
        }

        // For example, a 7-character password is rejected here with no server call, while 8
        // characters pass.
        if (string.IsNullOrEmpty(Password) || Password.Length < 8)
        {
            SetError("Password must be at least 8 characters.");
            return;
        }

        IsBusy = true;
        ClearStatus();
        try
        {
            var result = register
                ? await _cloud.RegisterAsync(Session.BaseUrl, address, Password)
                : await _cloud.LoginAsync(Session.BaseUrl, address, Password);

            await Session.SignInAsync(result.Email, result.Token);
            // The password is cleared only once the session holds the token, and on failure it
            // stays so the user can retry.
            Password = string.Empty;
            _navigation.NavigateReplace<CloudViewModel>();
        }
        finally
        {
            IsBusy = false;
        }
    }

    private string DescribeFailure(Exception ex)
    {
        // Timeouts are checked first because HttpClient reports them as TaskCanceledException,
        // which derives from OperationCanceledException, so they get a timeout message instead of
        // the raw exception text.
        if (ex is OperationCanceledException)
        {
            return "The request timed out. Try again.";
        }

        if (ex is HttpRequestException)
        {
            return "Could not reach TeldaNor Cloud. Check that the service is running.";
        }

        // When the outer message is blank, the inner exception's text is used; an empty wrapper
        // around "Invalid credentials" yields "Invalid credentials".
        var message = ex.Message;
        if (string.IsNullOrWhiteSpace(message))
        {
            message = ex.InnerException?.Message;
        }

        if (string.IsNullOrWhiteSpace(message))
        {
            // With no usable text at all, the generic wording follows the current mode.
            return IsRegisterMode ? "Could not create the account." : "Sign in failed.";
        }

        return message;
    }

    private void ClearStatus()
    {
        IsError = false;
        StatusMessage = string.Empty;
    }

    private void SetError(string message)
    {
        IsError = true;
        // Callers may pass blank text, and the mode-based fallback keeps the status line from
        // being empty while IsError is true.
        StatusMessage = string.IsNullOrWhiteSpace(message)
            ? (IsRegisterMode ? "Could not create the account." : "Sign in failed.")
            : message;
    }
}
