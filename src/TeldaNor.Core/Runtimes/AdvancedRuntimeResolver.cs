/*
 * Finds a usable interpreter for a script type by launching candidate commands with a version flag
 * and taking the first one that exits cleanly. ResolveDefaultRuntimeAsync picks an ordered
 * candidate list per type, and ResolveFromCommandsAsync walks that list and builds a Runtime from
 * the winner. TryRunAsync performs each launch and turns every kind of failure into null.
 * ResolveDefaultRuntime blocks on the async path for synchronous callers.
 */
using TeldaNor.Core.Enums;
using TeldaNor.Core.Runtimes;
using System.Diagnostics;

namespace TeldaNor.Core.Runtimes;

public class AdvancedRuntimeResolver : IRuntimeResolver
{
    public AdvancedRuntimeResolver()
    {
    }

    public async Task<Runtime> ResolveDefaultRuntimeAsync(ScriptType scriptType)
    {
        switch (scriptType)
        {
            // List order is preference order: python3 is tried before python, and later entries
            // run only when earlier ones fail.
            case ScriptType.Python:
                return await ResolveFromCommandsAsync("Python", [
                    ("python3", "--version"),
                    ("python", "--version")
                ]);

            case ScriptType.JavaScript:
                return await ResolveFromCommandsAsync("Node.js", [
                    ("node", "--version")
                ]);

            // The same launcher is probed twice so that the single-dash flag covers builds that
            // reject the double-dash spelling.
            case ScriptType.Java:
                return await ResolveFromCommandsAsync("Java", [
                    ("java", "--version"),
                    ("java", "-version")
                ]);

            case ScriptType.Bash:
                return await ResolveFromCommandsAsync("Bash", [
                    ("bash", "--version"),
                    ("sh", "--version")
                ]);

            case ScriptType.PowerShell:
                return await ResolveFromCommandsAsync("PowerShell", [
                    ("pwsh", "--version"),
                    ("powershell", "--version")
                ]);

            // Types with no probe list, such as CSharp or Sql, yield null instead of a Runtime.
            default:
                return null;
        }
    }

    private static async Task<Runtime?> ResolveFromCommandsAsync(
        string runtimeName,
        IEnumerable<(string Command, string Args)> candidates)
    {
        foreach (var candidate in candidates)
        {
            var result = await TryRunAsync(candidate.Command, candidate.Args);
            if (result != null)
            {
                // Only whether the probe returned non-null matters here. A fresh Guid is created
                // on each call, so resolving the same type twice gives different Ids.
                return new Runtime
                {
                    Id = Guid.NewGuid(),
                    Name = runtimeName,
                    Command = candidate.Command,
                    Type = RuntimeType.LocalProcess
                };
            }
        }

        return null;
    }

    private static async Task<string?> TryRunAsync(string command, string args)
    {
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = command,
                Arguments = args,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };

            using var process = Process.Start(psi);
            if (process is null) return null;

            var stdout = await process.StandardOutput.ReadToEndAsync();
            var stderr = await process.StandardError.ReadToEndAsync();
            await process.WaitForExitAsync();

            // A non-zero exit is a launcher that failed, whatever it printed (a "not installed"
            // message, or a flag spelling it rejects), so the next candidate is tried.
            if (process.ExitCode != 0)
                return null;

            // Some launchers write their version banner only to standard error, so stderr is the
            // fallback when stdout is blank.
            return string.IsNullOrWhiteSpace(stdout) ? stderr.Trim() : stdout.Trim();
        }
        catch
        {
            // Any exception, such as the command not being found on the PATH, counts as a failed
            // probe instead of propagating.
            return null;
        }
    }

    public Runtime ResolveDefaultRuntime(ScriptType scriptType)
    {
        return ResolveDefaultRuntimeAsync(scriptType).GetAwaiter().GetResult();
    }
}
