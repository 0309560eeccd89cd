/*
 * Drives the cloud page: it shows whether the session is signed in, lists the cloud teams from the
 * local catalog, and runs sync, add-member and remove-member through the cloud client. The sync
 * and member commands first check the session, and the member commands also check for a selected
 * team. Each then sets IsBusy around the awaited call and reports the result through the shared
 * StatusMessage and IsError pair. The team list reloads on construction, after every session
 * change and after each successful sync, and keeps the previous selection by Id where that team
 * still exists. Failures become messages and are not rethrown.
 */
using System.Collections.ObjectModel;
using System.Net.Http;
using System.Windows.Input;
using TeldaNor.Core.Cloud;
using TeldaNor.Core.Catalog;
using TeldaNor.Desktop.Cloud;
using TeldaNor.Desktop.Navigation;
using ReactiveUI;

namespace TeldaNor.Desktop.ViewModels;

/// <summary>
/// Cloud session status plus cloud team catalog and membership management.
/// </summary>
public sealed class CloudViewModel : ViewModelBase
{
    private readonly ICloudCatalogSync _sync;
    private readonly ITeldaNorCloudClient _cloud;
    private readonly ICatalogService _catalog;
    private readonly INavigationService _navigation;
    private string _memberEmail = string.Empty;
    private string _statusMessage = string.Empty;
    private bool _isError;
    private bool _isBusy;
    private TeamTree? _selectedCloudTeam;

    public CloudSession Session { get; }

    public ObservableCollection<TeamTree> CloudTeams { get; } = new();

    public TeamTree? SelectedCloudTeam
    {
        get => _selectedCloudTeam;
        set => this.RaiseAndSetIfChanged(ref _selectedCloudTeam, value);
    }

    public string MemberEmail
    {
        get => _memberEmail;
        set => this.RaiseAndSetIfChanged(ref _memberEmail, value);
    }

    public string StatusMessage
    {
        get => _statusMessage;
        private set
        {
            this.RaiseAndSetIfChanged(ref _statusMessage, value);
            // HasSuccessMessage is derived from this value, so its change must be announced here
            // too, or a bound success indicator would keep its old state.
            this.RaisePropertyChanged(nameof(HasSuccessMessage));
        }
    }

    public bool IsError
    {
        get => _isError;
        private set
        {
            this.RaiseAndSetIfChanged(ref _isError, value);
            this.RaisePropertyChanged(nameof(HasSuccessMessage));
        }
    }

    /// <summary>
    /// True only for a non-blank message set through SetOk. For example, SetError("x") sets
    /// IsError, so this becomes false.
    /// </summary>
    public bool HasSuccessMessage => !IsError && !string.IsNullOrWhiteSpace(StatusMessage);

    public bool IsBusy
    {
        get => _isBusy;
        private set => this.RaiseAndSetIfChanged(ref _isBusy, value);
    }

    /// <summary>
    /// Both are computed from Session and raise nothing on their own; the Session.Changed
    /// subscription re-raises them.
    /// </summary>
    public bool ShowSignedOut => !Session.IsSignedIn;
    public bool ShowSignedIn => Session.IsSignedIn;

    public ICommand NavigateToLoginCommand { get; }
    public ICommand SignOutCommand { get; }
    public ICommand SyncCommand { get; }
    public ICommand AddMemberCommand { get; }
    public ICommand RemoveMemberCommand { get; }

    public CloudViewModel(
        CloudSession session,
        ICloudCatalogSync sync,
        ITeldaNorCloudClient cloud,
        ICatalogService catalog,
        INavigationService navigation)
    {
        Session = session;
        _sync = sync;
        _cloud = cloud;
        _catalog = catalog;
        _navigation = navigation;

        NavigateToLoginCommand = ReactiveCommand.Create(() => _navigation.NavigateTo<LoginViewModel>());
        SignOutCommand = ReactiveCommand.CreateFromTask(SignOutAsync);
        SyncCommand = ReactiveCommand.CreateFromTask(SyncAsync);
        AddMemberCommand = ReactiveCommand.CreateFromTask(AddMemberAsync);
        RemoveMemberCommand = ReactiveCommand.CreateFromTask(RemoveMemberAsync);

        // A session change re-raises the sign-in visibility flags and reloads the team list; the
        // reload is fire-and-forget, and RefreshCloudTeamsAsync shows any failure itself.
        Session.Changed.Subscribe(change =>
        {
            this.RaisePropertyChanged(nameof(ShowSignedOut));
            this.RaisePropertyChanged(nameof(ShowSignedIn));
            _ = RefreshCloudTeamsAsync();
        });

        // This initial load is not awaited, so the constructor returns before any teams appear.
        _ = RefreshCloudTeamsAsync();
    }

    private async Task SignOutAsync()
    {
        await Session.SignOutAsync();
        // The local list and selection are cleared after sign-out, so no team from the old session
        // stays selectable.
        CloudTeams.Clear();
        SelectedCloudTeam = null;
        SetOk("Signed out.");
    }

    private async Task SyncAsync()
    {
        if (!RequireSession())
        {
            return;
        }

        try
        {
            IsBusy = true;
            // The message returned by the sync is shown as a success, and any exception from it is
            // reported by the catch below.
            var result = await _sync.SyncNowAsync();
            SetOk(result.Message);
            // After the sync's message, so a failed team list load shows over it.
            await RefreshCloudTeamsAsync();
        }
        catch (Exception ex)
        {
            SetError(DescribeCloudFailure("Sync", ex));
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task AddMemberAsync()
    {
        if (!RequireSession() || !RequireSelectedTeam())
        {
            return;
        }

        // Validation runs before IsBusy is set and before any network call. A null error falls
        // back to the generic text.
        if (!CloudEmail.TryNormalize(MemberEmail, out var email, out var error))
        {
            SetError(error ?? "Enter a valid email address.");
            return;
        }

        try
        {
            IsBusy = true;
            // The null-forgiving operators rely on RequireSession and RequireSelectedTeam having
            // passed above.
            await _cloud.AddTeamMemberAsync(
                Session.BaseUrl!,
                Session.Token!,
                SelectedCloudTeam!.Id,
                email);
            // The input is cleared only on success, so a failed add leaves the email in place for
            // a retry.
            MemberEmail = string.Empty;
            SetOk($"Added '{email}' to {SelectedCloudTeam.Name}.");
        }
        catch (Exception ex)
        {
            SetError(DescribeCloudFailure("Add member", ex));
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task RemoveMemberAsync()
    {
        if (!RequireSession() || !RequireSelectedTeam())
        {
            return;
        }

        if (!CloudEmail.TryNormalize(MemberEmail, out var email, out var error))
        {
            SetError(error ?? "Enter a valid email address.");
            return;
        }

        try
        {
            IsBusy = true;
            var members = await _cloud.ListTeamMembersAsync(
                Session.BaseUrl!,
                Session.Token!,
                SelectedCloudTeam!.Id);
            var member = members.FirstOrDefault(item =>
                string.Equals(item.Email, email, StringComparison.OrdinalIgnoreCase));
            if (member is null)
            {
                SetError($"'{email}' is not a member of {SelectedCloudTeam.Name}.");
                // Returning inside the try still runs the finally block, so IsBusy is reset.
                return;
            }

            await _cloud.RemoveTeamMemberAsync(
                Session.BaseUrl!,
                Session.Token!,
                SelectedCloudTeam.Id,
                member.UserId);
            MemberEmail = string.Empty;
            SetOk($"Removed '{email}' from {SelectedCloudTeam.Name}.");
        }
        catch (Exception ex)
        {
            SetError(DescribeCloudFailure("Remove member", ex));
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task RefreshCloudTeamsAsync()
    {
        try
        {
            var tree = await _catalog.ListTreeAsync();
            // The Id is captured before the list is rebuilt, so the same team can be reselected
            // afterward.
            var selectedId = SelectedCloudTeam?.Id;
            CloudTeams.Clear();
            // Only catalog entries flagged IsCloud are listed.
            foreach (var team in tree.Where(item => item.IsCloud))
            {
                CloudTeams.Add(team);
            }

            // Reselects the previous team by Id, otherwise the first team, and null when the list
            // is empty. For example, if the prior team is gone, the first team is selected.
            SelectedCloudTeam = CloudTeams.FirstOrDefault(item => item.Id == selectedId)
                ?? CloudTeams.FirstOrDefault();
        }
        catch (Exception ex)
        {
            // On failure the list is emptied so stale teams are not shown. This error replaces any
            // message already showing.
            CloudTeams.Clear();
            SelectedCloudTeam = null;
            SetError($"Could not load teams: {ex.Message}");
        }
    }

    private bool RequireSession()
    {
        if (Session.IsSignedIn)
        {
            return true;
        }

        // Redirects to login instead of setting an error; callers simply return when this gives
        // false.
        _navigation.NavigateTo<LoginViewModel>();
        return false;
    }

    private bool RequireSelectedTeam()
    {
        if (SelectedCloudTeam is not null)
        {
            return true;
        }

        SetError("Create or sync a cloud team first.");
        return false;
    }

    private void SetOk(string message)
    {
        IsError = false;
        StatusMessage = message;
    }

    private void SetError(string message)
    {
        IsError = true;
        StatusMessage = message;
    }

    private static string DescribeCloudFailure(string action, Exception ex)
    {
        // Cancellation is checked first and reported as a timeout.
        if (ex is OperationCanceledException)
        {
            return action + " timed out talking to TeldaNor Cloud. Catalog storage may be unreachable.";
        }

        // A network-level failure puts the lowercased action into the sentence. For example, "Add
        // member" gives "Could not reach TeldaNor Cloud to add member.".
        if (ex is HttpRequestException)
        {
            return "Could not reach TeldaNor Cloud to " + action.ToLowerInvariant() + ".";
        }

        // Any other exception shows its own message when that message is non-blank, and otherwise
        // "<action> failed.".
        if (!string.IsNullOrWhiteSpace(ex.Message))
        {
            return ex.Message;
        }

        return action + " failed.";
    }
}
