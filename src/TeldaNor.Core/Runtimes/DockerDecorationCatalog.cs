using System.Text;
using System.Text.RegularExpressions;
using TeldaNor.Core.Enums;

namespace TeldaNor.Core.Runtimes;

/// <summary>
/// The selectable extras for managed images and the Dockerfile that bakes them in. Package names
/// end up in RUN lines, so only plain package specifications are accepted.
/// </summary>
public static class DockerDecorationCatalog
{
    private static readonly string[] KnownIds = [DockerDecoratorIds.Python, DockerDecoratorIds.AwsCli, DockerDecoratorIds.Boto3];

    // e.g. requests, boto3==1.34.0, uvicorn[standard]>=0.30
    private static readonly Regex PipPackage = new(@"^[A-Za-z0-9][A-Za-z0-9._\-\[\],]*(?:(?:==|>=|<=|~=|!=|>|<)[A-Za-z0-9.*+!_\-]+)?$", RegexOptions.CultureInvariant);

    // e.g. curl, libpq-dev, jq=1.6-2.1
    private static readonly Regex OsPackage = new(@"^[a-z0-9][a-z0-9.+\-]*(?:=[A-Za-z0-9.+~:_\-]+)?$", RegexOptions.CultureInvariant);

    private static readonly char[] Separators = [' ', '\t', '\r', '\n'];

    public static bool IsKnown(string id) => KnownIds.Contains(id, StringComparer.OrdinalIgnoreCase);

    public static bool TryParsePackages(string text, bool isPip, out IReadOnlyList<string> packages, out string error)
    {
        var parsed = Split(text);
        var pattern = isPip ? PipPackage : OsPackage;
        foreach (var package in parsed)
        {
            if (!pattern.IsMatch(package))
            {
                packages = [];
                error = $"'{package}' is not a valid {(isPip ? "pip" : "OS")} package name.";
                return false;
            }
        }

        packages = parsed;
        error = string.Empty;
        return true;
    }

    /// <summary>
    /// Trims, dedupes and sorts, so drafts and saved selections compare equal regardless of
    /// spacing or order. PowerShell images hide the python toggle, so python is dropped there;
    /// elsewhere boto3 brings python with it.
    /// </summary>
    public static DockerDecorationSelection Normalize(ScriptType type, IReadOnlyList<string> decoratorIds, string pipPackages, string osPackages)
    {
        var ids = decoratorIds
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Select(id => id.Trim().ToLowerInvariant())
            .ToList();

        if (type == ScriptType.PowerShell)
        {
            ids.Remove(DockerDecoratorIds.Python);
        }
        else if (ids.Contains(DockerDecoratorIds.Boto3))
        {
            ids.Add(DockerDecoratorIds.Python);
        }

        return new DockerDecorationSelection
        {
            DecoratorIds = Sorted(ids),
            PipPackages = Sorted(Split(pipPackages)),
            OsPackages = Sorted(Split(osPackages)),
        };
    }

    /// <summary>
    /// The base image comes in as a build argument with the chosen image as its default, then
    /// OS packages go through apk or apt-get (by the base image's family) and pip packages
    /// through pip. Images whose own language is not Python get python3 and pip from the OS
    /// when something needs them.
    /// </summary>
    public static bool TryGenerateDockerfile(string baseImage, ScriptType type, DockerDecorationSelection selection, out string dockerfile, out string error)
    {
        dockerfile = string.Empty;
        if (!DockerBaseImage.TryNormalize(baseImage, out var normalized, out error))
        {
            return false;
        }

        foreach (var id in selection.DecoratorIds)
        {
            if (!IsKnown(id))
            {
                error = $"Unknown decoration '{id}'.";
                return false;
            }
        }

        if (!TryParsePackages(string.Join(' ', selection.PipPackages), true, out var pip, out error)
            || !TryParsePackages(string.Join(' ', selection.OsPackages), false, out var os, out error))
        {
            return false;
        }

        var family = normalized.Contains("alpine", StringComparison.OrdinalIgnoreCase)
            ? DockerPackageFamily.Alpine
            : DockerPackageFamily.Debian;

        var pipInstall = new List<string>();
        if (selection.Has(DockerDecoratorIds.Boto3))
        {
            pipInstall.Add("boto3");
        }

        pipInstall.AddRange(pip);

        var osInstall = new List<string>();
        var needsPython = selection.Has(DockerDecoratorIds.Python) || pipInstall.Count > 0;
        if (needsPython && type != ScriptType.Python)
        {
            osInstall.AddRange(family == DockerPackageFamily.Alpine ? ["python3", "py3-pip"] : ["python3", "python3-pip"]);
        }

        if (selection.Has(DockerDecoratorIds.AwsCli))
        {
            osInstall.Add(family == DockerPackageFamily.Alpine ? "aws-cli" : "awscli");
        }

        osInstall.AddRange(os);

        var text = new StringBuilder();
        text.Append("ARG BASE_IMAGE=").Append(normalized).Append('\n');
        text.Append("FROM ${BASE_IMAGE}\n");

        if (osInstall.Count > 0)
        {
            var packages = string.Join(' ', osInstall.Distinct(StringComparer.Ordinal));
            text.Append(family == DockerPackageFamily.Alpine
                ? $"RUN apk add --no-cache {packages}\n"
                : $"RUN apt-get update && apt-get install -y --no-install-recommends {packages} && rm -rf /var/lib/apt/lists/*\n");
        }

        if (pipInstall.Count > 0)
        {
            // The distribution's Python refuses system-wide pip installs unless told otherwise;
            // the Python image's own interpreter does not.
            var breakSystem = type == ScriptType.Python ? string.Empty : " --break-system-packages";
            text.Append($"RUN python3 -m pip install --no-cache-dir{breakSystem} {string.Join(' ', pipInstall.Distinct(StringComparer.OrdinalIgnoreCase))}\n");
        }

        dockerfile = text.ToString();
        error = string.Empty;
        return true;
    }

    private static List<string> Split(string? text)
        => (text ?? string.Empty).Split(Separators, StringSplitOptions.RemoveEmptyEntries).ToList();

    private static IReadOnlyList<string> Sorted(IEnumerable<string> items)
        => items.Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase).ToList();
}
