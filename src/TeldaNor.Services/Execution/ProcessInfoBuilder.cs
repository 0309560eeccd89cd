using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using TeldaNor.Core.Enums;
using TeldaNor.Core.Executions;
using TeldaNor.Core.Runtimes;

namespace TeldaNor.Services.Execution;

/// <summary>
/// Builds the <see cref="ProcessStartInfo"/> for a script run. Local runtimes
/// execute the runtime command directly; Docker runtimes are wrapped in a
/// <c>docker run</c> invocation with the script directory bind-mounted read-only.
/// </summary>
public static class ProcessInfoBuilder
{
    public const string ContainerScriptDirectory = "/teldanor/scripts";

    public static ProcessStartInfo BuildStartInfo(
        string filePath,
        Runtime runtime,
        ScriptExecutionOptions? options = null)
    {
        var startInfo = runtime.Type == RuntimeType.Docker
            ? BuildDockerStartInfo(filePath, runtime, options)
            : BuildLocalStartInfo(filePath, runtime);
        ApplyEnvironment(startInfo, options);

        // Python block-buffers stdout when it is a pipe; force unbuffered so
        // output reaches the UI as it is produced. Docker passes this via -e.
        if (!startInfo.Environment.ContainsKey("PYTHONUNBUFFERED"))
            startInfo.Environment["PYTHONUNBUFFERED"] = "1";
        startInfo.RedirectStandardOutput = true;
        startInfo.RedirectStandardError = true;
        startInfo.UseShellExecute = false;
        startInfo.CreateNoWindow = true;
        return startInfo;
    }

    private static ProcessStartInfo BuildLocalStartInfo(string filePath, Runtime runtime)
    {
        if (string.IsNullOrWhiteSpace(runtime.Command))
            throw new InvalidOperationException("Local runtime has no command.");

        return new ProcessStartInfo
        {
            FileName = runtime.Command,
            Arguments = FormatLocalArguments(filePath, runtime.Arguments),
        };
    }

    private static ProcessStartInfo BuildDockerStartInfo(
        string filePath,
        Runtime runtime,
        ScriptExecutionOptions? options)
    {
        if (string.IsNullOrWhiteSpace(runtime.DockerImage))
            throw new InvalidOperationException("Docker runtime has no image.");
        if (string.IsNullOrWhiteSpace(runtime.Command))
            throw new InvalidOperationException("Docker runtime has no command.");

        var scriptDir = Path.GetDirectoryName(filePath);
        if (string.IsNullOrWhiteSpace(scriptDir))
            throw new InvalidOperationException("Script path has no directory.");

        // Always joined with '/', the container path separator, not the host one.
        var containerFile = $"{ContainerScriptDirectory}/{Path.GetFileName(filePath)}";

        var startInfo = new ProcessStartInfo { FileName = "docker" };
        startInfo.ArgumentList.Add("run");
        // --entrypoint replaces the image's own entrypoint with the runtime command; the image's
        // default command is then replaced by the arguments after the image name.
        startInfo.ArgumentList.Add("--rm");
        startInfo.ArgumentList.Add("--entrypoint");
        startInfo.ArgumentList.Add(runtime.Command);
        startInfo.ArgumentList.Add("-v");
        startInfo.ArgumentList.Add($"{scriptDir}:{ContainerScriptDirectory}:ro");

        // Extra flags from the execution options (e.g. credential mounts) go
        // before the image.
        if (options?.ExtraDockerArgs is not null)
        {
            foreach (var arg in options.ExtraDockerArgs)
            {
                if (!string.IsNullOrWhiteSpace(arg))
                    startInfo.ArgumentList.Add(arg);
            }
        }

        // Each variable is named with -e and no value: the docker client copies the value from its
        // own environment, where ApplyEnvironment puts it, so no value (a secret among them) shows
        // on the command line. The client's environment does not otherwise reach the container.
        var hasUnbuffered = false;
        if (options?.Environment is not null)
        {
            foreach (var variable in options.Environment)
            {
                if (string.Equals(variable.Name, "PYTHONUNBUFFERED", StringComparison.Ordinal))
                    hasUnbuffered = true;
                startInfo.ArgumentList.Add("-e");
                startInfo.ArgumentList.Add(variable.Name);
            }
        }
        if (!hasUnbuffered)
        {
            startInfo.ArgumentList.Add("-e");
            startInfo.ArgumentList.Add("PYTHONUNBUFFERED=1");
        }

        startInfo.ArgumentList.Add(runtime.DockerImage);

        // Arguments are split on single spaces, so quoted values containing spaces are broken into
        // separate arguments.
        foreach (var arg in SplitArguments(runtime.Arguments))
        {
            // Only expand the dedicated {scriptFile} token.
            if (arg.Contains("{scriptFile}", StringComparison.Ordinal))
                startInfo.ArgumentList.Add(arg.Replace("{scriptFile}", containerFile));
            else
                startInfo.ArgumentList.Add(arg);
        }

        // Fallback for runtimes whose Arguments omit {scriptFile}.
        if (string.IsNullOrWhiteSpace(runtime.Arguments)
            || !runtime.Arguments.Contains("{scriptFile}", StringComparison.Ordinal))
        {
            startInfo.ArgumentList.Add(containerFile);
        }

        return startInfo;
    }

    private static string FormatLocalArguments(string filePath, string? arguments)
    {
        // The local form is one string split into arguments, so the file path is quoted to stay one
        // argument when it holds a space.
        var quotedPath = $"\"{filePath}\"";
        if (string.IsNullOrWhiteSpace(arguments))
            return quotedPath;

        return arguments.Contains("{scriptFile}", StringComparison.Ordinal)
            ? arguments.Replace("{scriptFile}", quotedPath)
            : $"{arguments} {quotedPath}";
    }

    private static IEnumerable<string> SplitArguments(string? arguments)
    {
        if (string.IsNullOrWhiteSpace(arguments))
            yield break;
        foreach (var part in arguments.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            yield return part;
    }

    private static void ApplyEnvironment(ProcessStartInfo startInfo, ScriptExecutionOptions? options)
    {
        if (options?.Environment is null)
            return;

        foreach (var variable in options.Environment)
            startInfo.Environment[variable.Name] = variable.Value;
    }
}
