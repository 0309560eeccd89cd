/*
 * Backs the preferences screen, where a user edits display settings, records a keyboard shortcut
 * and moves scripts and settings in and out of JSON files. Each editable property writes its new
 * value into the shared UiPreferences object at once. Throttled subscriptions set up in the
 * constructor then save that value on the UI thread and report the outcome through StatusMessage
 * and IsError. Export and import commands open a file picker and hand the stream to
 * IAppStateService. After an import, the code reactivates a team, broadcasts
 * AppStateImportedMessage and replaces the navigation stack with the home page. The view ends
 * hotkey recording by calling ApplyRecordedHotkeyAsync with the captured keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Media;
using Avalonia.Threading;
using TeldaNor.Core.Scripts;
using TeldaNor.Core.Transfer;
using TeldaNor.Desktop.Catalog;
using TeldaNor.Desktop.Dialogs;
using TeldaNor.Desktop.Lifecycle;
using TeldaNor.Desktop.Lifecycle.Hotkeys;
using TeldaNor.Desktop.MessageBuses;
using TeldaNor.Desktop.Navigation;
using TeldaNor.Desktop.Preferences;
using Microsoft.Extensions.DependencyInjection;
using ReactiveUI;

namespace TeldaNor.Desktop.ViewModels;

public sealed class PreferencesViewModel : ViewModelBase
{
    /// <summary>
    /// Settings held in memory. Setters here change it right away, and only the Save*Async calls
    /// write it to storage.
    /// </summary>
    private readonly UiPreferences _preferences;
    private readonly IAppStateService _appState;
    private readonly TeldaNor.Core.Catalog.ICatalogService _catalog;
    private readonly INavigationService _navigation;
    private readonly CatalogSession _catalogSession;
    /// <summary>
    /// Kept in step with _hexText. The color changes only when the hex text parses, so the two can
    /// differ while the user types.
    /// </summary>
    private Color _timestampHighlightColor;
    /// <summary>
    /// May hold text that does not parse, such as a half-typed "#6D5", because HexText stores
    /// whatever the user enters.
    /// </summary>
    private string _hexText;

    /// <summary>Timestamp highlight preview palette (presets).</summary>
    public IReadOnlyList<TimestampColorPreset> TimestampColorPresets { get; } =
    [
        new("Violet", "#6D5AE1"),
        new("Sage", "#6F8A86"),
        new("Amber", "#FBBF24"),
        new("Sky", "#60A5FA"),
        new("Rose", "#F87171"),
        new("Lavender", "#A78BFA"),
        new("Gray", "#A3A3A3"),
    ];

    /// <summary>Sample log lines for the live preview; colors follow the selected highlight color.</summary>
    public IReadOnlyList<RunOutputLine> PreviewLines { get; } = RunOutputHighlighter.Parse(
        "2026-07-09 23:29:05 sample-dev-admin-web-123456789012\n" +
        "2026-08-07 20:15:40 sample-dev-user-uploads-123456789012");

    private bool _isError;
    private string _statusMessage = string.Empty;
    private bool _advancedOutputFind;
    private bool _autoAppendScriptExtension;
    /// <summary>
    /// These defaults are overwritten by the constructor from the loaded preferences.
    /// </summary>
    private string _minimizedViewHotkey = HotkeyBinding.DefaultGesture;
    private string _minimizedViewHotkeyDisplay = HotkeyBinding.DisplayLabel(HotkeyBinding.DefaultGesture);
    private bool _isRecordingHotkey;

    public PreferencesViewModel(
        UiPreferences preferences,
        IAppStateService appState,
        TeldaNor.Core.Catalog.ICatalogService catalog,
        INavigationService navigation,
        CatalogSession catalogSession)
    {
        _preferences = preferences;
        _appState = appState;
        _catalog = catalog;
        _navigation = navigation;
        _catalogSession = catalogSession;
        // Seeding from preferences makes the first WhenAnyValue emission equal the stored value,
        // which the Skip(1) calls below drop.
        _timestampHighlightColor = preferences.TimestampHighlightColor;
        _hexText = HighlightColor.ToHex(_timestampHighlightColor);
        _advancedOutputFind = preferences.AdvancedOutputFind;
        _autoAppendScriptExtension = preferences.AutoAppendScriptExtension;
        _minimizedViewHotkey = preferences.MinimizedViewHotkey;
        _minimizedViewHotkeyDisplay = HotkeyBinding.DisplayLabel(_minimizedViewHotkey);

        // Goes through the property setter, so the hex text, the preferences object and the
        // throttled save all follow the preset.
        SelectPresetCommand = ReactiveCommand.Create<TimestampColorPreset>(preset =>
        {
            TimestampHighlightColor = preset.Color;
        });

        ResetCommand = ReactiveCommand.Create(() =>
            TimestampHighlightColor = HighlightColor.Default);

        ExportStateCommand = ReactiveCommand.CreateFromTask(ExportStateAsync);
        ImportStateCommand = ReactiveCommand.CreateFromTask(ImportStateAsync);
        ExportPersonalCommand = ReactiveCommand.CreateFromTask(ExportPersonalAsync);
        ImportPersonalCommand = ReactiveCommand.CreateFromTask(ImportPersonalAsync);
        ExportTeamCommand = ReactiveCommand.CreateFromTask(ExportTeamAsync);
        ImportTeamCommand = ReactiveCommand.CreateFromTask(ImportTeamAsync);

        // Only flips the flag, which changes RecordHotkeyButtonLabel. The captured keys arrive
        // later through ApplyRecordedHotkeyAsync.
        BeginRecordHotkeyCommand = ReactiveCommand.Create(() => IsRecordingHotkey = true);
        ResetHotkeyCommand = ReactiveCommand.CreateFromTask(ResetHotkeyAsync);
        ClearHotkeyRecordingCommand = ReactiveCommand.Create(() => IsRecordingHotkey = false);

        // WhenAnyValue emits the current value on subscribe, so Skip(1) stops a save when the
        // screen opens. Throttle waits for 350 ms without changes, so clicking through three
        // presets within that time saves once. Throttle emits off the UI thread, so InvokeAsync
        // moves the save and its status updates back onto it.
        this.WhenAnyValue(vm => vm.TimestampHighlightColor)
            .Skip(1)
            .Throttle(TimeSpan.FromMilliseconds(350))
            .Subscribe(_ => Dispatcher.UIThread.InvokeAsync(PersistColorAsync));

        // Toggles use a shorter 200 ms quiet period, because they change in single clicks rather
        // than in bursts.
        this.WhenAnyValue(vm => vm.AdvancedOutputFind)
            .Skip(1)
            .Throttle(TimeSpan.FromMilliseconds(200))
            .Subscribe(_ => Dispatcher.UIThread.InvokeAsync(PersistAdvancedFindAsync));

        this.WhenAnyValue(vm => vm.AutoAppendScriptExtension)
            .Skip(1)
            .Throttle(TimeSpan.FromMilliseconds(200))
            .Subscribe(_ => Dispatcher.UIThread.InvokeAsync(PersistAutoExtensionAsync));
    }

    public Color TimestampHighlightColor
    {
        get => _timestampHighlightColor;
        set
        {
            // Setting the same color again raises nothing and does not touch preferences or the
            // hex text.
            if (_timestampHighlightColor == value)
                return;
            this.RaiseAndSetIfChanged(ref _timestampHighlightColor, value);
            // Updated in memory now. The disk write happens only after the throttle in the
            // constructor fires.
            _preferences.TimestampHighlightColor = value;
            var hex = HighlightColor.ToHex(value);
            // The comparison ignores letter case, so if the user typed the same color in different
            // case, their text is left as typed instead of being replaced.
            if (!string.Equals(_hexText, hex, StringComparison.OrdinalIgnoreCase))
                this.RaiseAndSetIfChanged(ref _hexText, hex, nameof(HexText));
        }
    }

    public string HexText
    {
        get => _hexText;
        set
        {
            // Ordinal here, so a change of letter case alone still counts as an edit and is
            // stored.
            if (string.Equals(_hexText, value, StringComparison.Ordinal))
                return;
            // Stored before parsing, so text that does not parse stays in the box and the color
            // keeps its last valid value.
            this.RaiseAndSetIfChanged(ref _hexText, value);
            if (HighlightColor.TryParse(value, out var color))
            {
                // Re-enters the color setter. Its case-insensitive hex check then finds the text
                // already matches, so HexText is not raised a second time.
                TimestampHighlightColor = color;
                // A valid entry clears any earlier status. Text that does not parse sets no
                // message.
                StatusMessage = string.Empty;
            }
        }
    }

    public string StatusMessage
    {
        get => _statusMessage;
        private set
        {
            this.RaiseAndSetIfChanged(ref _statusMessage, value);
            // HasSuccessMessage is derived from this property, so the binding has to be told it
            // may have changed.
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
    /// True after a "Saved." or an import or export summary, and false when the message reports an
    /// exception.
    /// </summary>
    public bool HasSuccessMessage => !IsError && !string.IsNullOrWhiteSpace(StatusMessage);

    public bool AdvancedOutputFind
    {
        get => _advancedOutputFind;
        set
        {
            if (_advancedOutputFind == value)
                return;
            this.RaiseAndSetIfChanged(ref _advancedOutputFind, value);
            _preferences.AdvancedOutputFind = value;
        }
    }

    public bool AutoAppendScriptExtension
    {
        get => _autoAppendScriptExtension;
        set
        {
            if (_autoAppendScriptExtension == value)
                return;
            this.RaiseAndSetIfChanged(ref _autoAppendScriptExtension, value);
            _preferences.AutoAppendScriptExtension = value;
        }
    }

    public string MinimizedViewHotkey
    {
        get => _minimizedViewHotkey;
        private set
        {
            this.RaiseAndSetIfChanged(ref _minimizedViewHotkey, value);
            // The display label is recomputed every time the stored gesture changes, so the two
            // cannot drift apart.
            MinimizedViewHotkeyDisplay = HotkeyBinding.DisplayLabel(value);
        }
    }

    public string MinimizedViewHotkeyDisplay
    {
        get => _minimizedViewHotkeyDisplay;
        private set => this.RaiseAndSetIfChanged(ref _minimizedViewHotkeyDisplay, value);
    }

    public bool IsRecordingHotkey
    {
        get => _isRecordingHotkey;
        private set
        {
            this.RaiseAndSetIfChanged(ref _isRecordingHotkey, value);
            this.RaisePropertyChanged(nameof(RecordHotkeyButtonLabel));
        }
    }

    /// <summary>
    /// Button text shows whether the view is waiting for a key press.
    /// </summary>
    public string RecordHotkeyButtonLabel => IsRecordingHotkey ? "Press keys…" : "Change shortcut";

    public ICommand SelectPresetCommand { get; }
    public ICommand ResetCommand { get; }
    public ICommand ExportStateCommand { get; }
    public ICommand ImportStateCommand { get; }
    public ICommand ExportPersonalCommand { get; }
    public ICommand ImportPersonalCommand { get; }
    public ICommand ExportTeamCommand { get; }
    public ICommand ImportTeamCommand { get; }
    public ICommand BeginRecordHotkeyCommand { get; }
    public ICommand ResetHotkeyCommand { get; }
    public ICommand ClearHotkeyRecordingCommand { get; }

    /// <summary>
    /// Stops recording, stores the gesture string both here and in preferences, then saves and
    /// rebinds through PersistHotkeyAsync.
    /// </summary>
    public async Task ApplyRecordedHotkeyAsync(HotkeyBinding binding)
    {
        IsRecordingHotkey = false;
        var gesture = binding.ToGestureString();
        MinimizedViewHotkey = gesture;
        _preferences.MinimizedViewHotkey = gesture;
        await PersistHotkeyAsync();
    }

    /// <summary>
    /// The four Persist methods follow one pattern. On success they clear the error flag and show
    /// "Saved."; on failure they show the exception's message instead of throwing into the
    /// dispatcher.
    /// </summary>
    private async Task PersistColorAsync()
    {
        try
        {
            await _preferences.SaveTimestampHighlightColorAsync();
            IsError = false;
            StatusMessage = "Saved.";
        }
        catch (Exception ex)
        {
            IsError = true;
            StatusMessage = ex.Message;
        }
    }

    private async Task PersistAdvancedFindAsync()
    {
        try
        {
            await _preferences.SaveAdvancedOutputFindAsync();
            IsError = false;
            StatusMessage = "Saved.";
        }
        catch (Exception ex)
        {
            IsError = true;
            StatusMessage = ex.Message;
        }
    }

    private async Task PersistAutoExtensionAsync()
    {
        try
        {
            await _preferences.SaveAutoAppendScriptExtensionAsync();
            IsError = false;
            StatusMessage = "Saved.";
        }
        catch (Exception ex)
        {
            IsError = true;
            StatusMessage = ex.Message;
        }
    }

    private async Task PersistHotkeyAsync()
    {
        try
        {
            await _preferences.SaveMinimizedViewHotkeyAsync();
            // Runs only after the save succeeds. If the service provider or MinimizedViewHost is
            // not available, the rebind is skipped without a message.
            Program.Services?.GetService<MinimizedViewHost>()?.Rebind();
            IsError = false;
            StatusMessage = "Saved.";
        }
        catch (Exception ex)
        {
            IsError = true;
            StatusMessage = ex.Message;
        }
    }

    /// <summary>
    /// Puts the shortcut back to HotkeyBinding.DefaultGesture through the same save-and-rebind path
    /// as a recorded shortcut.
    /// </summary>
    private async Task ResetHotkeyAsync()
    {
        IsRecordingHotkey = false;
        MinimizedViewHotkey = HotkeyBinding.DefaultGesture;
        _preferences.MinimizedViewHotkey = MinimizedViewHotkey;
        await PersistHotkeyAsync();
    }

    private async Task ExportStateAsync()
    {
        try
        {
            // The picker returns null when the user cancels, and the method then returns without
            // changing the status. await using closes the file after the export.
            await using var stream = await AppFilePicker.OpenWriteJsonAsync(
                "Export TeldaNor state",
                $"teldanor-state-{DateTime.Now:yyyy-MM-dd}.json");
            if (stream is null)
                return;
            await _appState.ExportToStreamAsync(stream);
            IsError = false;
            StatusMessage = "Exported scripts, catalog, settings, and Docker image options. Credentials were not included.";
        }
        catch (Exception ex)
        {
            IsError = true;
            StatusMessage = ex.Message;
        }
    }

    private async Task ImportStateAsync()
    {
        // Asks before opening the picker. Declining leaves everything unchanged.
        var confirmed = await MessageBox.ConfirmAsync(
            "Import TeldaNor state",
            "Replace scripts, catalog, settings, and Docker image options on this computer with the file? Run history and cloud credentials stay here. The TeldaNor Cloud session token is never imported.",
            "Import");
        if (!confirmed)
            return;

        try
        {
            await using var stream = await AppFilePicker.OpenReadJsonAsync("Import TeldaNor state");
            if (stream is null)
                return;

            var result = await _appState.ImportFromStreamAsync(stream);
            // Reloads preferences from storage after the import and pushes them into the bound
            // properties so the screen shows the imported values. If a color or toggle differs,
            // its throttled subscription saves it again.
            await _preferences.LoadAsync();
            TimestampHighlightColor = _preferences.TimestampHighlightColor;
            AdvancedOutputFind = _preferences.AdvancedOutputFind;
            AutoAppendScriptExtension = _preferences.AutoAppendScriptExtension;
            // Uses the private setter, which does not write back into preferences because the
            // value was just loaded from there.
            MinimizedViewHotkey = _preferences.MinimizedViewHotkey;
            Program.Services?.GetService<MinimizedViewHost>()?.Rebind();

            var tree = await _catalog.ListTreeAsync();
            // Prefers the team flagged IsDefault and falls back to the first team. An empty tree
            // activates none.
            var active = tree.FirstOrDefault(item => item.IsDefault) ?? tree.FirstOrDefault();
            if (active is not null)
                _catalogSession.ActivateTeam(active.Id, active.Name);

            // Broadcasts the import, then clears back history and replaces the current page, so
            // the user cannot return to a screen built from data from before the import.
            MessageBus.Current.SendMessage(new AppStateImportedMessage());
            _navigation.ClearHistory();
            _navigation.NavigateReplace<HomeViewModel>();

            IsError = false;
            // Counts come from the import result, for example "Imported 12 script(s) across 3
            // team(s)."
            StatusMessage = $"Imported {result.ScriptCount} script(s) across {result.TeamCount} team(s).";
        }
        catch (Exception ex)
        {
            IsError = true;
            StatusMessage = ex.Message;
        }
    }

    private async Task ExportPersonalAsync()
    {
        try
        {
            await using var stream = await AppFilePicker.OpenWriteJsonAsync(
                "Export Personal",
                $"teldanor-personal-{DateTime.Now:yyyy-MM-dd}.json");
            if (stream is null)
                return;
            await _appState.ExportPersonalToStreamAsync(stream);
            IsError = false;
            StatusMessage = "Exported the Personal team. Credentials were not included.";
        }
        catch (Exception ex)
        {
            IsError = true;
            StatusMessage = ex.Message;
        }
    }

    private async Task ImportPersonalAsync()
    {
        var confirmed = await MessageBox.ConfirmAsync(
            "Import Personal",
            "Replace only the Personal team on this computer with the file? Other teams, run history, and cloud credentials stay here.",
            "Import");
        if (!confirmed)
            return;

        try
        {
            await using var stream = await AppFilePicker.OpenReadJsonAsync("Import Personal");
            if (stream is null)
                return;
            var result = await _appState.ImportPersonalFromStreamAsync(stream);
            // Exceptions thrown inside AfterCatalogImportAsync also land in the catch below.
            await AfterCatalogImportAsync($"Imported {result.ScriptCount} Personal script(s).");
        }
        catch (Exception ex)
        {
            IsError = true;
            StatusMessage = ex.Message;
        }
    }

    private async Task ExportTeamAsync()
    {
        try
        {
            var tree = await _catalog.ListTreeAsync();
            // The default team is left out here because ExportPersonalAsync exports it.
            var teams = tree.Where(team => !team.IsDefault).ToList();
            if (teams.Count == 0)
            {
                IsError = true;
                StatusMessage = "Create a team first, then export it.";
                return;
            }

            // With exactly one team the picker is skipped. A null from the picker means the user
            // cancelled.
            var selected = teams.Count == 1
                ? teams[0]
                : await MessageBox.PickAsync<Core.Catalog.TeamTree>("Export team", teams);
            if (selected is null)
                return;

            await using var stream = await AppFilePicker.OpenWriteJsonAsync(
                "Export team",
                $"teldanor-team-{selected.Name}-{DateTime.Now:yyyy-MM-dd}.json");
            if (stream is null)
                return;

            await _appState.ExportTeamToStreamAsync(selected.Id, stream);
            IsError = false;
            StatusMessage = $"Exported team '{selected.Name}'. Credentials were not included.";
        }
        catch (Exception ex)
        {
            IsError = true;
            StatusMessage = ex.Message;
        }
    }

    private async Task ImportTeamAsync()
    {
        var confirmed = await MessageBox.ConfirmAsync(
            "Import team",
            "Add or replace that team from the file. Personal is not changed. If the team is still linked to TeldaNor Cloud, it is imported as a new local copy so a later sync cannot delete it.",
            "Import");
        if (!confirmed)
            return;

        try
        {
            await using var stream = await AppFilePicker.OpenReadJsonAsync("Import team");
            if (stream is null)
                return;
            var result = await _appState.ImportTeamFromStreamAsync(stream);
            await AfterCatalogImportAsync($"Imported {result.ScriptCount} script(s) in {result.TeamCount} team(s).");
        }
        catch (Exception ex)
        {
            IsError = true;
            StatusMessage = ex.Message;
        }
    }

    /// <summary>
    /// Shared tail of the Personal and team imports. It matches the end of ImportStateAsync but
    /// does not reload preferences, because these imports do not replace settings.
    /// </summary>
    private async Task AfterCatalogImportAsync(string message)
    {
        var tree = await _catalog.ListTreeAsync();
        var active = tree.FirstOrDefault(item => item.IsDefault) ?? tree.FirstOrDefault();
        if (active is not null)
            _catalogSession.ActivateTeam(active.Id, active.Name);

        MessageBus.Current.SendMessage(new AppStateImportedMessage());
        _navigation.ClearHistory();
        _navigation.NavigateReplace<HomeViewModel>();

        IsError = false;
        StatusMessage = message;
    }
}
