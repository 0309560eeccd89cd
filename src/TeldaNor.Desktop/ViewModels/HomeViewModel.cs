/*
 * Backs the home page's recent-scripts list. The constructor starts a background load that fills
 * RecentScripts on the UI thread, sets the HasRecent/HasNoRecent flags and pre-selects the first
 * entry. Selection is one shared slot, Selected, which SelectCommand writes and Edit and Run read;
 * Select also sets each item's IsSelected so only the chosen card is marked. Edit navigates to the
 * selected script. Run fetches the full script, asks the run prompt for an environment, streams
 * the run into a live-output dialog and then reloads the list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reactive;
using System.Threading.Tasks;
using Avalonia.Threading;
using TeldaNor.Core.Enums;
using TeldaNor.Core.Scripts;
using TeldaNor.Desktop.Dialogs;
using TeldaNor.Desktop.Navigation;
using ReactiveUI;

namespace TeldaNor.Desktop.ViewModels;

public class HomeViewModel : ViewModelBase
{
    private readonly IScriptService _scriptService;
    private readonly INavigationService _navigationService;
    private readonly IRunPrompt _runPrompt;
    private RecentScriptItem? _selected;

    public HomeViewModel(
        IScriptService scriptService,
        INavigationService navigationService,
        IRunPrompt runPrompt)
    {
        _scriptService = scriptService;
        _navigationService = navigationService;
        _runPrompt = runPrompt;

        // SelectCommand receives the clicked item as its parameter, while Run and Edit take none
        // and act on whatever Selected holds when they execute.
        SelectCommand = ReactiveCommand.Create<RecentScriptItem>(Select);
        RunSelectedCommand = ReactiveCommand.CreateFromTask(RunSelectedAsync);
        EditSelectedCommand = ReactiveCommand.Create(EditSelected);

        // Fire-and-forget: the constructor cannot await, so the list fills in later; a failed load
        // replaces the empty message with the reason.
        _ = ObserveAsync(LoadAsync(), ex =>
        {
            EmptyMessage = $"Could not load recent scripts: {ex.Message}";
            // EmptyMessage has a private auto-setter with no notification of its own, so this
            // explicit raise is what lets the view pick up the new text.
            this.RaisePropertyChanged(nameof(EmptyMessage));
        });
    }

    /// <summary>
    /// Only Populate changes this collection, clearing and refilling it on each load, so item
    /// instances from an earlier load are replaced.
    /// </summary>
    public ObservableCollection<RecentScriptItem> RecentScripts { get; } = [];

    /// <summary>
    /// Whether there are any recent scripts to show.
    /// </summary>
    public bool HasRecent { get; private set; }

    public string EmptyMessage { get; private set; } = "No scripts yet. Create one to see it here.";

    public RecentScriptItem? Selected
    {
        get => _selected;
        // The setter is private, so selection changes only through Select or Populate, which keeps
        // Selected in step with the items' IsSelected flags.
        private set
        {
            this.RaiseAndSetIfChanged(ref _selected, value);
            this.RaisePropertyChanged(nameof(HasSelection));
            this.RaisePropertyChanged(nameof(HasNoSelection));
        }
    }

    public bool HasSelection => Selected is not null;

    public bool HasNoSelection => Selected is null;

    public ReactiveCommand<RecentScriptItem, Unit> SelectCommand { get; }

    public ReactiveCommand<Unit, Unit> RunSelectedCommand { get; }

    public ReactiveCommand<Unit, Unit> EditSelectedCommand { get; }

    /// <summary>
    /// Whether there are no recent scripts.
    /// </summary>
    public bool HasNoRecent { get; private set; } = true;

    private async Task LoadAsync()
    {
        // The value 10 is passed straight to the service, and nothing here trims the returned list
        // further.
        var scripts = await _scriptService.ListRecentScriptsAsync(10);

        // Populate changes a bound ObservableCollection and raises property changes, so it must
        // run on the UI thread, and the code after the await is not guaranteed to be on it.
        if (Dispatcher.UIThread.CheckAccess())
        {
            Populate(scripts);
        }
        else
        {
            await Dispatcher.UIThread.InvokeAsync(() => Populate(scripts));
        }
    }

    private void Populate(IReadOnlyList<ScriptOverview> scripts)
    {
        RecentScripts.Clear();

        foreach (var overview in scripts)
        {
            RecentScripts.Add(new RecentScriptItem(overview));
        }

        // Both flags are plain auto-properties, so they are computed together and raised by hand;
        // for example, 3 loaded scripts give HasRecent true and HasNoRecent false.
        HasRecent = RecentScripts.Count > 0;
        HasNoRecent = !HasRecent;
        this.RaisePropertyChanged(nameof(HasRecent));
        this.RaisePropertyChanged(nameof(HasNoRecent));

        // Pre-select the first recent script so Run and Edit
        // have a well-defined target as soon as the page loads.
        if (RecentScripts.Count > 0)
        {
            Select(RecentScripts[0]);
        }
        else
        {
            // Clearing Selected when the list is empty stops Run and Edit from acting on an item
            // from a previous load.
            Selected = null;
        }
    }

    private void Select(RecentScriptItem item)
    {
        foreach (var recent in RecentScripts)
        {
            // Reference equality marks exactly the instance passed in, so an item not in the list
            // still becomes Selected but leaves every card unmarked.
            recent.IsSelected = ReferenceEquals(recent, item);
        }

        Selected = item;
    }

    internal void OpenScript(RecentScriptItem item)
    {
        Select(item);
        // The script page opens with its parameter-set and run-history panels turned off.
        _navigationService.NavigateToScript(item.Script.Id, showParameterSets: false, showRunHistory: false);
    }

    private void EditSelected()
    {
        // With nothing selected, Edit and Run both return quietly instead of showing an error.
        if (Selected is null)
        {
            return;
        }

        OpenScript(Selected);
    }

    private async Task RunSelectedAsync()
    {
        if (Selected is null)
        {
            return;
        }

        try
        {
            // The script is fetched again by id because the list item carries only an overview,
            // while the run needs the current version's content and number.
            var script = await _scriptService.GetByIdAsync(Selected.Script.Id);

            // This check covers both a script that was not found (null) and one that has no
            // current version.
            if (script?.CurrentVersion is null)
            {
                await Dialogs.MessageBox.ShowAsync("Run failed", "This script has no runnable version.");
                return;
            }

            var environment = await _runPrompt.PromptAsync(
                script.Name,
                script.Type,
                null,
                script.CurrentVersion.Content,
                script.Id,
                null,
                null);

            // A null environment means the prompt was dismissed, so nothing runs and no message is
            // shown.
            if (environment is null)
            {
                return;
            }

            // The dialog supplies the progress sink and cancellation token to the run delegate,
            // and the two result lambdas build its headline and detail text; exit code 0 gives the
            // headline "Run finished (exit 0)".
            await Dialogs.MessageBox.RunWithLiveOutputAsync(
                (progress, cancel) => _scriptService.RunAsync(
                    script,
                    script.CurrentVersion.VersionNumber,
                    environment.ExecutionTarget,
                    environment,
                    cancel,
                    progress,
                    ScriptRunOrigin.Manual,
                    null),
                result => $"Run finished (exit {result.ExitCode})",
                result => result.FormatForDisplay());

            // Populate re-selects the first entry after this reload, so the selection moves to the
            // top item instead of staying on the script that just ran.
            await LoadAsync();
        }
        catch (Exception ex)
        {
            // A failure while fetching, prompting, running or reloading is shown in a dialog here
            // rather than propagating through the command.
            await Dialogs.MessageBox.ShowAsync("Run failed", ex.Message);
        }
    }
}
