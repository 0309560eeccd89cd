/*
 * Presents the managed Docker images as a list, with commands to refresh, start the daemon, build
 * one or all images, edit or reset base images and decorations, and remove images. Every command
 * runs through RunExclusiveAsync, which allows one operation at a time, swaps DockerStatus for a
 * busy message and turns exceptions into an error status. Most operations end by reloading the
 * inventory and passing it to ApplyInventory, which rebuilds Images and can carry each item's
 * build status across the rebuild. DockerRunImageOption turns images or catalog specs into sorted
 * choices for running a script, with a helper that picks a default.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using TeldaNor.Core.Runtimes;
using TeldaNor.Desktop.Notifications;
using ReactiveUI;

namespace TeldaNor.Desktop.ViewModels;

public sealed class DockerImagesViewModel : ViewModelBase
{
    private readonly IDockerImageService _images;
    private readonly IToastService _toasts;

    public DockerImagesViewModel(IDockerImageService images, IToastService toasts)
    {
        _images = images;
        _toasts = toasts;

        // The can-execute streams come from computed properties, so they only update because the
        // setters of IsBusy, IsDockerAvailable and CanStartDocker raise change notifications for
        // CanMutate and CanStartDockerNow. Refresh and the save and reset commands only need the
        // view model to be idle, while build and remove also need the daemon to be available.
        var idle = this.WhenAnyValue(vm => vm.IsBusy).Select(busy => !busy);
        var canMutate = this.WhenAnyValue(vm => vm.CanMutate);
        var canStartDocker = this.WhenAnyValue(vm => vm.CanStartDockerNow);

        RefreshCommand = ReactiveCommand.CreateFromTask(RefreshAsync, idle);
        StartDockerCommand = ReactiveCommand.CreateFromTask(StartDockerAsync, canStartDocker);
        BuildAllCommand = ReactiveCommand.CreateFromTask(BuildAllAsync, canMutate);
        BuildImageCommand = ReactiveCommand.CreateFromTask<DockerImageItem>(BuildImageAsync, canMutate);
        SaveBaseImageCommand = ReactiveCommand.CreateFromTask<DockerImageItem>(SaveBaseImageAsync, idle);
        ResetBaseImageCommand = ReactiveCommand.CreateFromTask<DockerImageItem>(ResetBaseImageAsync, idle);
        SaveDecorationsCommand = ReactiveCommand.CreateFromTask<DockerImageItem>(SaveDecorationsAsync, idle);
        RemoveImageCommand = ReactiveCommand.CreateFromTask<DockerImageItem>(RemoveImageAsync, canMutate);

        // The first inventory load is started without awaiting it. RunExclusiveAsync sets IsBusy
        // before its first await, so idle-gated commands are disabled while it runs, and any
        // exception from the load is caught there.
        _ = RefreshAsync();
    }

    public ObservableCollection<DockerImageItem> Images { get; } = new();

    private bool _isBusy;
    public bool IsBusy
    {
        get => _isBusy;
        // CanMutate and CanStartDockerNow have no backing fields, so this setter raises their
        // notifications too, and it does so even when the value is unchanged.
        private set
        {
            this.RaiseAndSetIfChanged(ref _isBusy, value);
            this.RaisePropertyChanged(nameof(CanMutate));
            this.RaisePropertyChanged(nameof(CanStartDockerNow));
        }
    }

    private bool _isDockerAvailable;
    public bool IsDockerAvailable
    {
        get => _isDockerAvailable;
        // ShowDaemonPrompt and CanMutate depend on this value and get their change notifications
        // here.
        private set
        {
            this.RaiseAndSetIfChanged(ref _isDockerAvailable, value);
            this.RaisePropertyChanged(nameof(CanMutate));
            this.RaisePropertyChanged(nameof(ShowDaemonPrompt));
        }
    }

    private string _dockerStatus = "Checking Docker…";
    public string DockerStatus
    {
        get => _dockerStatus;
        private set => this.RaiseAndSetIfChanged(ref _dockerStatus, value);
    }

    private string _helpMessage = string.Empty;
    public string HelpMessage
    {
        get => _helpMessage;
        private set => this.RaiseAndSetIfChanged(ref _helpMessage, value);
    }

    private bool _canStartDocker;
    public bool CanStartDocker
    {
        get => _canStartDocker;
        private set
        {
            this.RaiseAndSetIfChanged(ref _canStartDocker, value);
            this.RaisePropertyChanged(nameof(CanStartDockerNow));
        }
    }

    public bool ShowDaemonPrompt => !IsDockerAvailable;
    public bool CanStartDockerNow => CanStartDocker && !IsBusy;

    private string _startButtonLabel = "Start Docker";
    public string StartButtonLabel
    {
        get => _startButtonLabel;
        private set => this.RaiseAndSetIfChanged(ref _startButtonLabel, value);
    }

    private string _statusMessage = string.Empty;
    public string StatusMessage
    {
        get => _statusMessage;
        private set => this.RaiseAndSetIfChanged(ref _statusMessage, value);
    }

    private bool _isError;
    public bool IsError
    {
        get => _isError;
        private set => this.RaiseAndSetIfChanged(ref _isError, value);
    }

    /// <summary>
    /// StatusMessage's setter does not notify these two, so SetStatus raises them. Status text
    /// should be changed through SetStatus so they stay in step.
    /// </summary>
    public bool HasStatusMessage => !string.IsNullOrWhiteSpace(StatusMessage);
    public bool HasSuccessMessage => HasStatusMessage && !IsError;
    public bool CanMutate => IsDockerAvailable && !IsBusy;

    private string _log = string.Empty;
    public string Log
    {
        get => _log;
        private set
        {
            this.RaiseAndSetIfChanged(ref _log, value);
            this.RaisePropertyChanged(nameof(HasLog));
        }
    }

    public bool HasLog => !string.IsNullOrWhiteSpace(Log);

    private string _summary = string.Empty;
    public string Summary
    {
        get => _summary;
        private set => this.RaiseAndSetIfChanged(ref _summary, value);
    }

    /// <summary>
    /// Build commands set this to true, and RunExclusiveAsync clears it in its finally block,
    /// including when a build throws.
    /// </summary>
    private bool _isBuilding;
    public bool IsBuilding
    {
        get => _isBuilding;
        private set => this.RaiseAndSetIfChanged(ref _isBuilding, value);
    }

    public ReactiveCommand<Unit, Unit> RefreshCommand { get; }
    public ReactiveCommand<Unit, Unit> StartDockerCommand { get; }
    public ReactiveCommand<Unit, Unit> BuildAllCommand { get; }
    public ReactiveCommand<DockerImageItem, Unit> BuildImageCommand { get; }
    public ReactiveCommand<DockerImageItem, Unit> SaveBaseImageCommand { get; }
    public ReactiveCommand<DockerImageItem, Unit> ResetBaseImageCommand { get; }
    public ReactiveCommand<DockerImageItem, Unit> SaveDecorationsCommand { get; }
    public ReactiveCommand<DockerImageItem, Unit> RemoveImageCommand { get; }

    /// <summary>
    /// Build statuses are dropped on refresh. The status message is cleared only when the daemon is
    /// available, so an earlier message stays visible while the daemon is down.
    /// </summary>
    private async Task RefreshAsync()
        => await RunExclusiveAsync(async () =>
        {
            var inventory = await _images.ListAsync();
            ApplyInventory(inventory, preserveBuildStatus: false);
            if (inventory.IsDockerAvailable) SetStatus(string.Empty, isError: false);
        }, "Checking Docker…");

    /// <summary>
    /// The inventory is reloaded whether or not the start succeeded, so the daemon prompt and
    /// availability reflect what ListAsync reports afterwards.
    /// </summary>
    private async Task StartDockerAsync()
        => await RunExclusiveAsync(async () =>
        {
            var result = await _images.StartDaemonAsync();
            Log = result.Log;
            ApplyInventory(await _images.ListAsync(), preserveBuildStatus: false);
            SetStatus(result.Message, !result.Succeeded);
        }, "Starting Docker…");

    /// <summary>
    /// Images are built one after another. Items whose CanBuild is false are skipped and counted
    /// neither as built nor as failed. For example, three buildable items with one failure give
    /// "Built 2, failed 1" as an error, one success gives "Built 1 image", and no buildable items
    /// give "Built 0 images" with no error.
    /// </summary>
    private async Task BuildAllAsync()
        => await RunExclusiveAsync(async () =>
        {
            IsBuilding = true;
            var logs = new System.Collections.Generic.List<string>();
            var built = 0;
            var failed = 0;

            foreach (var item in Images.ToList())
            {
                if (!item.CanBuild) continue;
                item.BuildStatus = DockerImageBuildStatus.Building;
                var result = await _images.BuildAsync(item.ImageTag);
                item.BuildStatus = result.Succeeded
                    ? DockerImageBuildStatus.Succeeded
                    : DockerImageBuildStatus.Failed;
                // Each image's log section starts with a header line carrying its tag, so the
                // joined log shows where each build's output begins.
                logs.Add($"=== {item.ImageTag} ===");
                if (!string.IsNullOrWhiteSpace(result.Log)) logs.Add(result.Log.TrimEnd());
                if (result.Succeeded) built++;
                else failed++;
            }

            Log = string.Join("\n", logs);
            SetStatus(failed == 0 ? $"Built {built} image{(built == 1 ? "" : "s")}" : $"Built {built}, failed {failed}", failed > 0);
            // preserveBuildStatus keeps the Succeeded and Failed marks just set, because the
            // reload replaces every item object.
            ApplyInventory(await _images.ListAsync(), preserveBuildStatus: true);
        }, "Building images…");

    private async Task BuildImageAsync(DockerImageItem item)
        => await RunExclusiveAsync(async () =>
        {
            IsBuilding = true;
            item.BuildStatus = DockerImageBuildStatus.Building;
            var result = await _images.BuildAsync(item.ImageTag);
            item.BuildStatus = result.Succeeded
                ? DockerImageBuildStatus.Succeeded
                : DockerImageBuildStatus.Failed;
            Log = result.Log;
            SetStatus(result.Message, !result.Succeeded);
            ApplyInventory(await _images.ListAsync(), preserveBuildStatus: true);
        }, $"Building {item.Name}…");

    private async Task SaveBaseImageAsync(DockerImageItem item)
        => await RunExclusiveAsync(async () =>
        {
            var result = await _images.SetBaseImageAsync(item.ImageTag, item.DraftBaseImage);
            SetStatus(result.Message, !result.Succeeded);
            // The list is reloaded only on success, and the edited tag is then marked
            // NeedsRebuild. On failure the same item object stays in Images, so its draft value is
            // still there to correct.
            if (result.Succeeded) ApplyInventory(await _images.ListAsync(), preserveBuildStatus: true, needsRebuild: item.ImageTag);
        }, "Saving base image…");

    private async Task ResetBaseImageAsync(DockerImageItem item)
        => await RunExclusiveAsync(async () =>
        {
            var result = await _images.ResetBaseImageAsync(item.ImageTag);
            SetStatus(result.Message, !result.Succeeded);
            // Unlike a save, a reset reloads the list even when it fails, but it marks the tag
            // NeedsRebuild only when the reset succeeded.
            ApplyInventory(await _images.ListAsync(), preserveBuildStatus: true, needsRebuild: result.Succeeded ? item.ImageTag : null);
        }, "Resetting base image…");

    private async Task SaveDecorationsAsync(DockerImageItem item)
        => await RunExclusiveAsync(async () =>
        {
            var result = await _images.SetDecorationsAsync(
                item.ImageTag,
                item.DraftDecoratorIds,
                item.DraftPipPackages,
                item.DraftOsPackages);
            SetStatus(result.Message, !result.Succeeded);
            if (result.Succeeded) ApplyInventory(await _images.ListAsync(), preserveBuildStatus: true, needsRebuild: item.ImageTag);
        }, "Saving decorations…");

    private async Task RemoveImageAsync(DockerImageItem item)
        => await RunExclusiveAsync(async () =>
        {
            var result = await _images.RemoveAsync(item.ImageTag);
            Log = result.Log;
            SetStatus(result.Message, !result.Succeeded);
            // A toast is shown in addition to the status line, either a short removal notice or
            // the failure message.
            if (result.Succeeded)
                _toasts.Show($"Removed {item.Name}.", ToastKind.Info);
            else
                _toasts.Show(result.Message, ToastKind.Error);
            ApplyInventory(await _images.ListAsync(), preserveBuildStatus: true);
        }, $"Removing {item.Name}…");

    private void ApplyInventory(DockerImageInventory inventory, bool preserveBuildStatus, string? needsRebuild = null)
    {
        // Statuses are captured before Images is cleared and looked up by tag, ignoring case. If
        // two current items have tags that differ only in case, ToDictionary throws, and
        // RunExclusiveAsync reports that as an error.
        var previousStatus = Images.ToDictionary(
            item => item.ImageTag,
            item => item.BuildStatus,
            StringComparer.OrdinalIgnoreCase);

        IsDockerAvailable = inventory.IsDockerAvailable;
        CanStartDocker = inventory.CanStartDocker;
        StartButtonLabel = string.IsNullOrWhiteSpace(inventory.StartButtonLabel)
            ? "Start Docker"
            : inventory.StartButtonLabel;
        DockerStatus = inventory.DockerStatus;
        HelpMessage = inventory.HelpMessage;
        Images.Clear();

        var present = 0;
        foreach (var image in inventory.Images)
        {
            if (image.IsPresent) present++;
            var item = new DockerImageItem(image);
            // The needsRebuild tag takes precedence over any carried status. Otherwise, when
            // preserving, Failed is carried over whether or not the image exists, while Succeeded
            // and NeedsRebuild are carried over only if the image is still present. For example,
            // an image marked Succeeded that has since been removed keeps the status the new item
            // starts with.
            if (string.Equals(image.Image, needsRebuild, StringComparison.OrdinalIgnoreCase))
            {
                item.BuildStatus = DockerImageBuildStatus.NeedsRebuild;
            }
            else if (preserveBuildStatus && previousStatus.TryGetValue(image.Image, out var previous))
            {
                if (previous == DockerImageBuildStatus.Failed)
                    item.BuildStatus = DockerImageBuildStatus.Failed;
                else if (previous == DockerImageBuildStatus.Succeeded && image.IsPresent)
                    item.BuildStatus = DockerImageBuildStatus.Succeeded;
                else if (previous == DockerImageBuildStatus.NeedsRebuild && image.IsPresent)
                    item.BuildStatus = DockerImageBuildStatus.NeedsRebuild;
            }
            Images.Add(item);
        }

        // present counts images that exist locally. For example, five managed images with three
        // present give "3 of 5 built".
        Summary = Images.Count == 0
            ? "No managed images"
            : $"{present} of {Images.Count} built";
    }

    private async Task RunExclusiveAsync(Func<Task> work, string busyMessage)
    {
        // A call made while another operation is running returns at once. It is dropped, not
        // queued.
        if (IsBusy) return;

        var status = DockerStatus;
        IsBusy = true;
        DockerStatus = busyMessage;
        try
        {
            await work();
        }
        catch (Exception ex)
        {
            // Items still marked as building when an exception escapes are set to Failed, so none
            // of them is left showing as in progress.
            foreach (var item in Images)
                if (item.IsBuilding) item.BuildStatus = DockerImageBuildStatus.Failed;
            SetStatus(ex.Message, isError: true);
        }
        finally
        {
            IsBusy = false;
            IsBuilding = false;
            // Work that did not read the daemon's status again (a save, or a failure) puts back
            // the status from before it.
            if (DockerStatus == busyMessage) DockerStatus = status;
        }
    }

    private void SetStatus(string message, bool isError)
    {
        StatusMessage = message;
        // A blank message is never shown as an error, even when isError is true, so clearing the
        // status also clears the error flag.
        IsError = isError && !string.IsNullOrWhiteSpace(message);
        this.RaisePropertyChanged(nameof(HasStatusMessage));
        this.RaisePropertyChanged(nameof(HasSuccessMessage));
    }
}

/// <summary>
/// An immutable choice of image for running a script. Both public constructors pass their values to
/// the private one, and catalog specs have no decoration text and are treated as absent unless
/// isPresent says otherwise.
/// </summary>
public sealed class DockerRunImageOption
{
    public DockerRunImageOption(DockerManagedImage image, Core.Enums.ScriptType scriptType)
        : this(
            image.Image,
            image.Name,
            image.ScriptType,
            scriptType,
            image.IsPresent,
            image.HasDecorations ? image.Decorations.Display : string.Empty)
    {
    }

    public DockerRunImageOption(DockerRuntimeSpec spec, Core.Enums.ScriptType scriptType, bool isPresent = false)
        : this(spec.Image, spec.Name, spec.ScriptType, scriptType, isPresent, string.Empty)
    {
    }

    private DockerRunImageOption(
        string image,
        string name,
        Core.Enums.ScriptType imageScriptType,
        Core.Enums.ScriptType scriptType,
        bool isPresent,
        string decorations)
    {
        Image = image;
        Name = name;
        ScriptType = imageScriptType;
        IsPresent = isPresent;
        // True when the image's own script type equals the script type it is being offered for,
        // and ForScript uses this as its first sort key.
        MatchesScriptType = imageScriptType == scriptType;
        Decorations = decorations;
    }

    public string Image { get; }
    public string Name { get; }
    public Core.Enums.ScriptType ScriptType { get; }
    public bool IsPresent { get; }
    public bool MatchesScriptType { get; }
    public string Decorations { get; }
    public string StatusDisplay => IsPresent ? "present" : "not built";
    /// <summary>
    /// For example, Name "Py", Image "img:1", not present and no decorations give "Py — img:1 (not
    /// built)". With decorations "x" the text becomes "Py — img:1 (not built · x)".
    /// </summary>
    public string Display => $"{Name} — {Image} ({StatusDisplay}{(string.IsNullOrWhiteSpace(Decorations) ? string.Empty : $" · {Decorations}")})";
    public override string ToString() => Display;

    public static System.Collections.Generic.IReadOnlyList<DockerRunImageOption> ForScript(
        Core.Enums.ScriptType scriptType,
        System.Collections.Generic.IReadOnlyList<DockerManagedImage>? images = null)
    {
        // A null or empty image list falls back to the static runtime catalog, whose options use
        // the spec constructor with isPresent left false.
        var source = images != null && images.Count > 0
            ? images.Select(image => new DockerRunImageOption(image, scriptType))
            : DockerRuntimes.Catalog.Select(spec => new DockerRunImageOption(spec, scriptType));

        // Options that match the script type come first, then options whose image is present, then
        // the rest by name ignoring case.
        return source
            .OrderByDescending(item => item.MatchesScriptType)
            .ThenByDescending(item => item.IsPresent)
            .ThenBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// A case-insensitive match on preferredImage wins. Otherwise the first option matching the
    /// script type is returned, then the first option of any kind, and null for an empty list. For
    /// a list made by ForScript, the first matching option is also the first item in the list.
    /// </summary>
    public static DockerRunImageOption? DefaultFor(
        System.Collections.Generic.IEnumerable<DockerRunImageOption> options,
        string? preferredImage = null)
    {
        var list = options.ToList();
        if (!string.IsNullOrWhiteSpace(preferredImage))
        {
            var preferred = list.FirstOrDefault(item => string.Equals(item.Image, preferredImage, StringComparison.OrdinalIgnoreCase));
            if (preferred != null) return preferred;
        }
        return list.FirstOrDefault(item => item.MatchesScriptType) ?? list.FirstOrDefault();
    }
}
