using System.Reactive;
using Avalonia;
using Avalonia.Media;
using TeldaNor.Core.Enums;
using TeldaNor.Core.Runtimes;
using ReactiveUI;

namespace TeldaNor.Desktop.ViewModels;

/// <summary>
/// One managed runtime image rendered on the Docker page. Wraps the immutable
/// <see cref="DockerManagedImage"/> catalog entry and adds the editable base-image
/// draft, the decorator/package check marks, and the per-card Save state.
/// </summary>
public sealed class DockerImageItem : ReactiveObject
{
    private string _draftBaseImage;
    private bool _pythonEnabled;
    private bool _awsCliEnabled;
    private bool _boto3Enabled;
    private string _draftPipPackages;
    private string _draftOsPackages;
    private DockerImageBuildStatus _buildStatus;

    /// <summary>Creates an item for <paramref name="image"/>, seeding the drafts from its current decorations.</summary>
    public DockerImageItem(DockerManagedImage image)
    {
        Image = image;
        _draftBaseImage = image.BaseImage;
        // The decorator ids checked here must match the ones DraftDecoratorIds writes, or
        // CanSaveDecorations will report changes right after loading.
        _pythonEnabled = image.Decorations.Has(DockerDecoratorIds.Python);
        _awsCliEnabled = image.Decorations.Has(DockerDecoratorIds.AwsCli);
        _boto3Enabled = image.Decorations.Has(DockerDecoratorIds.Boto3);
        // The saved package lists are joined with single spaces, so the draft text compares equal
        // to the saved set until the user edits it.
        _draftPipPackages = string.Join(' ', image.Decorations.PipPackages);
        _draftOsPackages = string.Join(' ', image.Decorations.OsPackages);
        // An image that is already on disk starts as Succeeded; otherwise the card starts as
        // NotBuilt until a build status is set.
        _buildStatus = image.IsPresent ? DockerImageBuildStatus.Succeeded : DockerImageBuildStatus.NotBuilt;
    }

    /// <summary>The underlying catalog entry this item edits.</summary>
    public DockerManagedImage Image { get; }

    /// <summary>The runtime's display name.</summary>
    public string Name => Image.Name;

    /// <summary>The fixed managed image tag the run path looks up by name.</summary>
    public string ImageTag => Image.Image;

    /// <summary>The saved base image.</summary>
    public string BaseImage => Image.BaseImage;

    /// <summary>TeldaNor's built-in base image for this runtime kind.</summary>
    public string DefaultBaseImage => Image.DefaultBaseImage;

    /// <summary>Text shown under the base-image entry, naming this kind's built-in default.</summary>
    public string DefaultBaseImageDisplay => $"Default: {Image.DefaultBaseImage}";

    /// <summary>Whether the base image has been customised from the catalog default.</summary>
    public bool IsCustom => Image.IsCustom;

    /// <summary>The script type this runtime serves.</summary>
    public ScriptType ScriptType => Image.ScriptType;

    /// <summary>The script type's name, e.g. Python/CLI/PowerShell.</summary>
    public string Language => Image.ScriptType.ToString();

    /// <summary>Whether the local docker image is present.</summary>
    public bool IsPresent => Image.IsPresent;

    /// <summary>Whether the image has not been built yet.</summary>
    public bool IsMissing => !Image.IsPresent;

    /// <summary>Whether the managed image can be built from the catalog entry.</summary>
    public bool CanBuild => Image.CanBuild;

    /// <summary>Whether the managed image can be removed.</summary>
    public bool CanRemove => Image.IsPresent;

    /// <summary>The kind summary, e.g. "Python scripts".</summary>
    public string DetailsDisplay => Image.DetailsDisplay;

    /// <summary>The enabled extras, e.g. "Python 3.12, awscli".</summary>
    public string DecorationsDisplay => Image.DecorationsDisplay;

    /// <summary>
    /// Whether the decorators row shows the Python toggle at all: hidden for
    /// PowerShell runtimes.
    /// </summary>
    public bool ShowPythonDecorator => ScriptType != ScriptType.PowerShell;

    /// <summary>The current build lifecycle status, driving the card's state ring and tint.</summary>
    public DockerImageBuildStatus BuildStatus
    {
        get => _buildStatus;
        set
        {
            // Six derived properties read BuildStatus, so each one is raised here; a new property
            // based on BuildStatus must be added to this list.
            this.RaiseAndSetIfChanged(ref _buildStatus, value);
            this.RaisePropertyChanged(nameof(IsBuilding));
            this.RaisePropertyChanged(nameof(ShowBuildActions));
            this.RaisePropertyChanged(nameof(StatusDisplay));
            this.RaisePropertyChanged(nameof(CardBorderBrush));
            this.RaisePropertyChanged(nameof(CardBorderThickness));
            this.RaisePropertyChanged(nameof(StatusForeground));
        }
    }

    /// <summary>True while a build is in flight, disabling the card's Build action.</summary>
    public bool IsBuilding => BuildStatus == DockerImageBuildStatus.Building;

    /// <summary>Whether the Build action is available — hidden while a build is in flight.</summary>
    public bool ShowBuildActions => !IsBuilding;

    /// <summary>The card's border brush, colored by <see cref="BuildStatus"/>.</summary>
    public IBrush CardBorderBrush => DockerImageBuildStatusColors.For(BuildStatus);

    /// <summary>The card's border thickness — heavier while the status ring shows.</summary>
    public Thickness CardBorderThickness => new(BuildStatus == DockerImageBuildStatus.NotBuilt ? 1 : 2);

    /// <summary>The foreground brush for the build-status footer, colored to match its state.</summary>
    public IBrush StatusForeground => BuildStatus switch
    {
        DockerImageBuildStatus.Building => DockerImageBuildStatusColors.Building,
        DockerImageBuildStatus.Succeeded => DockerImageBuildStatusColors.Succeeded,
        DockerImageBuildStatus.Failed => DockerImageBuildStatusColors.Failed,
        DockerImageBuildStatus.NeedsRebuild => DockerImageBuildStatusColors.NeedsRebuild,
        _ => SolidColorBrush.Parse("#A3A3A3"),
    };

    /// <summary>The build-status line shown on the runtime card's footer.</summary>
    public string StatusDisplay => BuildStatus switch
    {
        DockerImageBuildStatus.Building => "Building…",
        DockerImageBuildStatus.Succeeded => Image.IsPresent ? "Present" : "Built",
        DockerImageBuildStatus.Failed => "Build failed",
        DockerImageBuildStatus.NeedsRebuild => "Rebuild to apply",
        _ => Image.StatusDisplay,
    };

    /// <summary>The base image draft, enabling Save when it differs from the saved value.</summary>
    public string DraftBaseImage
    {
        get => _draftBaseImage;
        set
        {
            this.RaiseAndSetIfChanged(ref _draftBaseImage, value);
            this.RaisePropertyChanged(nameof(CanSaveBaseImage));
            this.RaisePropertyChanged(nameof(CanResetBaseImage));
        }
    }

    /// <summary>Whether the draft base image differs from the saved one.</summary>
    public bool CanSaveBaseImage => !string.Equals(DraftBaseImage.Trim(), Image.BaseImage, StringComparison.Ordinal);

    /// <summary>Whether Reset has anything to do: a custom base image, or a built-in default to restore.</summary>
    public bool CanResetBaseImage =>
        Image.IsCustom
        || !string.Equals(DraftBaseImage.Trim(), Image.DefaultBaseImage, StringComparison.OrdinalIgnoreCase);

    /// <summary>Whether the Python decorator is checked.</summary>
    public bool PythonEnabled
    {
        get => _pythonEnabled;
        set
        {
            // This early return also stops the loop between Python and boto3, since each setter
            // can set the other.
            if (_pythonEnabled == value)
                return;

            this.RaiseAndSetIfChanged(ref _pythonEnabled, value);

            // boto3 needs Python, so turning Python off also turns boto3 off.
            if (!value)
                Boto3Enabled = false;

            this.RaisePropertyChanged(nameof(CanSaveDecorations));
        }
    }

    /// <summary>Whether the AWS CLI decorator is checked.</summary>
    public bool AwsCliEnabled
    {
        get => _awsCliEnabled;
        set
        {
            this.RaiseAndSetIfChanged(ref _awsCliEnabled, value);
            this.RaisePropertyChanged(nameof(CanSaveDecorations));
        }
    }

    /// <summary>Whether the boto3 decorator is checked.</summary>
    public bool Boto3Enabled
    {
        get => _boto3Enabled;
        set
        {
            if (_boto3Enabled == value)
                return;

            this.RaiseAndSetIfChanged(ref _boto3Enabled, value);

            // Enabling boto3 turns Python on too (see PythonEnabled).
            if (value && ShowPythonDecorator)
                PythonEnabled = true;

            this.RaisePropertyChanged(nameof(CanSaveDecorations));
        }
    }

    /// <summary>The space-separated pip packages draft.</summary>
    public string DraftPipPackages
    {
        get => _draftPipPackages;
        set
        {
            this.RaiseAndSetIfChanged(ref _draftPipPackages, value);
            this.RaisePropertyChanged(nameof(CanSaveDecorations));
        }
    }

    /// <summary>The space-separated OS/apt packages draft.</summary>
    public string DraftOsPackages
    {
        get => _draftOsPackages;
        set
        {
            this.RaiseAndSetIfChanged(ref _draftOsPackages, value);
            this.RaisePropertyChanged(nameof(CanSaveDecorations));
        }
    }

    /// <summary>The selected decorator ids.</summary>
    public IReadOnlyList<string> DraftDecoratorIds
    {
        get
        {
            var ids = new List<string>();
            // Python is left out for PowerShell even if the flag is set, so a hidden toggle never
            // ends up in the saved ids.
            if (ShowPythonDecorator && PythonEnabled)
                ids.Add(DockerDecoratorIds.Python);
            if (AwsCliEnabled)
                ids.Add(DockerDecoratorIds.AwsCli);
            if (Boto3Enabled)
                ids.Add(DockerDecoratorIds.Boto3);
            return ids;
        }
    }

    /// <summary>Whether the draft decorations or packages differ from the saved set.</summary>
    public bool CanSaveDecorations
    {
        get
        {
            // Drafts are normalized the same way as a save before comparison, so different spacing
            // or order in the text need not count as a change.
            var normalized = DockerDecorationCatalog.Normalize(
                ScriptType,
                DraftDecoratorIds,
                DraftPipPackages,
                DraftOsPackages);
            var current = Image.Decorations;

            return
                !normalized.DecoratorIds.SequenceEqual(current.DecoratorIds, StringComparer.OrdinalIgnoreCase)
                || !normalized.PipPackages.SequenceEqual(current.PipPackages, StringComparer.OrdinalIgnoreCase)
                || !normalized.OsPackages.SequenceEqual(current.OsPackages, StringComparer.OrdinalIgnoreCase);
        }
    }
}

/// <summary>
/// Tracks one image's build lifecycle; NeedsRebuild marks an image built before but now stale.
/// </summary>
public enum DockerImageBuildStatus
{
    NotBuilt,
    NeedsRebuild,
    Building,
    Succeeded,
    Failed
}

/// <summary>
/// Build-status accent colors for the Docker runtime cards, used for the card's
/// state ring and status footer.
/// </summary>
public static class DockerImageBuildStatusColors
{
    /// <summary>Not built yet — the quiet neutral of the card's resting border.</summary>
    public static readonly IBrush NotBuilt = SolidColorBrush.Parse("#2A2A2A");

    /// <summary>Changes are waiting for a rebuild.</summary>
    public static readonly IBrush NeedsRebuild = SolidColorBrush.Parse("#FBBF24"); // amber-400 (warning)

    /// <summary>Build in flight.</summary>
    public static readonly IBrush Building = SolidColorBrush.Parse("#6D5AE1");

    /// <summary>Built — the accent green.</summary>
    public static readonly IBrush Succeeded = SolidColorBrush.Parse("#22C55E");

    /// <summary>The last build failed.</summary>
    public static readonly IBrush Failed = SolidColorBrush.Parse("#F87171"); // red-400 (danger)

    /// <summary>The accent brush for <paramref name="status"/>.</summary>
    public static IBrush For(DockerImageBuildStatus status) => status switch
    {
        DockerImageBuildStatus.Building => Building,
        DockerImageBuildStatus.Succeeded => Succeeded,
        DockerImageBuildStatus.Failed => Failed,
        DockerImageBuildStatus.NeedsRebuild => NeedsRebuild,
        _ => NotBuilt,
    };
}
