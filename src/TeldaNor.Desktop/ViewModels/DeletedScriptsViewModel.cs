/*
 * Lists soft-deleted scripts from the script service and lets the user restore them or delete them
 * for good. Each load replaces the whole collection and then refreshes the count flags and summary
 * text on the UI thread. Restore and permanent delete call the service, broadcast a
 * ScriptsChangedMessage, show a toast and reload. Because this class also listens for that
 * message, any sender's change reloads the list.
 */
using System.Collections.ObjectModel;
using System.Reactive;
using Avalonia.Threading;
using TeldaNor.Core.Scripts;
using TeldaNor.Desktop.Dialogs;
using TeldaNor.Desktop.MessageBuses;
using TeldaNor.Desktop.Notifications;
using ReactiveUI;

namespace TeldaNor.Desktop.ViewModels;

public class DeletedScriptsViewModel : ViewModelBase
{
    private readonly IScriptService _scripts;
    private readonly IToastService _toasts;

    public ReactiveCommand<Unit, Unit> LoadCommand { get; }
    public ReactiveCommand<ScriptOverview, Unit> RestoreCommand { get; }
    public ReactiveCommand<ScriptOverview, Unit> PermanentDeleteCommand { get; }
    public ObservableCollection<ScriptOverview> Scripts { get; } = new();
    /// <summary>
    /// These are plain auto-properties that raise no change notifications of their own; Apply
    /// raises them by hand after each load.
    /// </summary>
    public bool HasScripts { get; private set; } = false;
    public bool HasNoScripts { get; private set; } = true;
    public string ResultSummary { get; private set; } = "0 deleted scripts";

    public DeletedScriptsViewModel(IScriptService scripts, IToastService toasts)
    {
        _scripts = scripts;
        _toasts = toasts;

        LoadCommand = ReactiveCommand.CreateFromTask(LoadAsync);
        RestoreCommand = ReactiveCommand.CreateFromTask<ScriptOverview>(RestoreAsync);
        PermanentDeleteCommand = ReactiveCommand.CreateFromTask<ScriptOverview>(PermanentDeleteAsync);
        // Each ScriptsChangedMessage starts a reload, and a failed reload is reported through the
        // same error toast.
        MessageBus.Current.Listen<ScriptsChangedMessage>().Subscribe(_ => ObserveAsync(LoadAsync(), ShowLoadFailure));

        // The initial load is fire-and-forget; an error from ListDeletedScriptsAsync is shown as a
        // toast.
        _ = ObserveAsync(LoadAsync(), ShowLoadFailure);
    }

    private void ShowLoadFailure(Exception exception) => _toasts.Show(exception.Message, ToastKind.Error);

    private async Task LoadAsync()
    {
        var scripts = await _scripts.ListDeletedScriptsAsync();

        // Example summaries: one script gives "1 deleted script", and zero gives "0 deleted
        // scripts".
        void Apply()
        {
            Scripts.Clear();
            foreach (var script in scripts)
                Scripts.Add(script);
            HasScripts = Scripts.Count > 0;
            HasNoScripts = !HasScripts;
            ResultSummary = Scripts.Count == 1 ? "1 deleted script" : $"{Scripts.Count} deleted scripts";

            this.RaisePropertyChanged(nameof(HasScripts));
            this.RaisePropertyChanged(nameof(HasNoScripts));
            this.RaisePropertyChanged(nameof(ResultSummary));
        }

        // Awaiting InvokeAsync off the UI thread means LoadAsync finishes only once the bound
        // collection and flags are updated.
        if (Dispatcher.UIThread.CheckAccess())
            Apply();
        else
            await Dispatcher.UIThread.InvokeAsync(Apply);
    }

    private async Task RestoreAsync(ScriptOverview overview)
    {
        try
        {
            await _scripts.RestoreAsync(overview.Id);
            // ScriptsChangedMessage is also handled by this class's own subscription, so one
            // restore triggers a reload here as well as in other listeners.
            MessageBus.Current.SendMessage(new ScriptsChangedMessage());
            _toasts.Show($"Restored script '{overview.Name}'.");
            // The success toast comes before this reload, so a failed reload shows both the
            // success toast and an error toast.
            await LoadAsync();
        }
        catch (Exception exception)
        {
            _toasts.Show(exception.Message, ToastKind.Error);
        }
    }

    private async Task PermanentDeleteAsync(ScriptOverview overview)
    {
        // Declining returns before any service call, so nothing changes and no toast appears.
        var confirmed = await MessageBox.ConfirmAsync(
            "Delete forever",
            $"Permanently delete '{overview.Name}'? This cannot be undone.",
            "Delete");

        if (!confirmed) return;

        try
        {
            await _scripts.PermanentlyDeleteAsync(overview.Id);
            MessageBus.Current.SendMessage(new ScriptsChangedMessage());
            _toasts.Show($"Permanently deleted script '{overview.Name}'.");
            await LoadAsync();
        }
        catch (Exception exception)
        {
            _toasts.Show(exception.Message, ToastKind.Error);
        }
    }
}
