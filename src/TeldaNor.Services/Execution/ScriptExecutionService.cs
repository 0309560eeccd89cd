/*
 * Runs a script to completion. The content is written to a fresh temp directory,
 * SecretFileMaterializer writes any credential files beside it, and ProcessInfoBuilder builds the
 * process. The process is started, and stdout and stderr are read concurrently while waiting for
 * it to exit. Cancelling the token kills the process tree and returns the output captured so far
 * with exit code -1. Other failures return the exception message with exit code -1. Once the file
 * is written, the temp directory is deleted recursively on every path, together with the script
 * and credential files.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TeldaNor.Core.Executions;
using TeldaNor.Core.Runtimes;
using TeldaNor.Core.Scripts;
using Microsoft.Extensions.Logging;

namespace TeldaNor.Services.Execution;

public class ScriptExecutionService : IScriptExecutionService
{
    private readonly ILogger<ScriptExecutionService> _logger;
    private readonly System.Collections.Generic.Dictionary<int, Process> _runningProcesses = new();

    public ScriptExecutionService(ILogger<ScriptExecutionService> logger)
    {
        _logger = logger;
    }

    public async Task<ScriptRunResult> ExecuteAsync(
        string content,
        Runtime runtime,
        CancellationToken cancellationToken,
        ScriptExecutionOptions? options = null,
        IProgress<string>? outputProgress = null)
    {
        _logger.LogInformation("Starting script execution with runtime {RuntimeName}", runtime.Name);
        // This runs before the try, so a failure writing the script propagates to the caller
        // instead of becoming a -1 result.
        var tempFilePath = await WriteScriptToTempFileAsync(content, options?.ScriptType ?? Core.Enums.ScriptType.TextSnippet, cancellationToken);
        var tempDirectory = Path.GetDirectoryName(tempFilePath);
        Process? process = null;

        try
        {
            // Credential files go into a subfolder of the script's temp directory, so the
            // recursive delete in finally also removes them.
            options = await SecretFileMaterializer.MaterializeAsync(tempDirectory!, runtime, options, cancellationToken);

            var startInfo = ProcessInfoBuilder.BuildStartInfo(tempFilePath, runtime, options);

            process = new Process
            {
                StartInfo = startInfo,
                EnableRaisingEvents = true,
            };

            process.Start();

            // Kills the process tree as soon as the token fires, even while the code below is
            // still reading output; the registration is released when the try block ends.
            using var killRegistration = cancellationToken.Register(static state =>
            {
                TryKill((Process)state!);
            }, process);

            // Capture into local builders (instead of DataReceived events) so
            // that both pump tasks are fully drained before we return. Spawned
            // children like `docker run` can keep the pipes open after the
            // script exits; without an explicit drain the events would race.
            var stdout = new StringBuilder();
            var stderr = new StringBuilder();
            // The pumps get no caller token, so they stop only when each pipe reaches end of
            // stream, never mid-read on cancel.
            var stdoutTask = PumpStreamAsync(process.StandardOutput, stdout, outputProgress, CancellationToken.None);
            var stderrTask = PumpStreamAsync(process.StandardError, stderr, outputProgress, CancellationToken.None);

            try
            {
                // On cancellation this throws OperationCanceledException, which the catch below
                // turns into a result instead of letting it reach the outer handler.
                await process.WaitForExitAsync(cancellationToken);
            }
            catch (OperationCanceledException)
            {
                TryKill(process);
                // After a cancel, waits at most 2 seconds for the pumps, since a killed docker
                // client may leave pipes open; output may be cut short. Pumps still running then
                // append under the builders' locks, so the text is read under them too.
                await Task.WhenAny(Task.WhenAll(stdoutTask, stderrTask), Task.Delay(TimeSpan.FromSeconds(2)));
                string output, error;
                lock (stdout) output = stdout.ToString();
                lock (stderr) error = stderr.ToString();
                return new ScriptRunResult
                {
                    Output = output,
                    Error = string.IsNullOrEmpty(error) ? "Execution cancelled" : error,
                    ExitCode = -1,
                };
            }

            // Exit alone does not mean all output has been read; awaiting both pumps ensures the
            // builders are complete before they are read without locks.
            await Task.WhenAll(stdoutTask, stderrTask);

            _logger.LogInformation("Script execution finished");

            return new ScriptRunResult
            {
                Output = stdout.ToString(),
                Error = stderr.ToString(),
                ExitCode = process.ExitCode,
            };
        }
        catch (OperationCanceledException)
        {
            // Reached when cancellation surfaces outside the wait, for example while secret files
            // are being written, so no output is returned.
            TryKill(process);
            return new ScriptRunResult
            {
                Error = "Execution cancelled",
                ExitCode = -1,
            };
        }
        catch (Exception ex)
        {
            // Covers errors such as a runtime missing its command or image, or the process failing
            // to start; only the message is returned to the caller.
            TryKill(process);
            _logger.LogError(ex, "Script execution failed");
            return new ScriptRunResult
            {
                Error = ex.Message,
                ExitCode = -1,
            };
        }
        finally
        {
            // The process is disposed before its temp files are deleted.
            process?.Dispose();
            TryDelete(tempFilePath);
            TryDeleteDirectory(tempDirectory);
        }
    }

    private static async Task PumpStreamAsync(
        StreamReader reader,
        StringBuilder accumulator,
        IProgress<string>? outputProgress,
        CancellationToken cancellationToken)
    {
        var buffer = new char[4096];
        while (true)
        {
            // A zero count means the pipe has closed, which is the pump's only exit.
            var read = await reader.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken);
            if (read == 0)
                break;
            var chunk = new string(buffer, 0, read);
            // This lock pairs with the locked reads in the cancel path, where a pump may still be
            // appending.
            lock (accumulator) accumulator.Append(chunk);
            // Both streams report to the same progress sink in arrival order, so the live view
            // interleaves stdout and stderr while the result keeps them separate.
            outputProgress?.Report(chunk);
        }
    }

    public static async Task<string> WriteScriptToTempFileAsync(
        string content,
        Core.Enums.ScriptType scriptType,
        CancellationToken cancellationToken)
    {
        // A GUID in "N" format (32 hex digits) gives each run its own directory, so concurrent
        // runs never share script or credential files.
        var tempDir = Path.Combine(Path.GetTempPath(), "teldanor", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(tempDir);
        var tempFilePath = Path.Combine(tempDir, ScriptTempFile.FileName(scriptType));

        // Avoid BOM: Python rejects "\ufeff" before coding declarations,
        // JavaScript does not accept a UTF-8 BOM before code, and Lua handles
        // the BOM inconsistently. Only PowerShell scripts get a UTF-8 BOM.
        var outputEncoding = scriptType == Core.Enums.ScriptType.PowerShell
            ? new UTF8Encoding(encoderShouldEmitUTF8Identifier: true)
            : new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
        await File.WriteAllTextAsync(tempFilePath, content, outputEncoding, cancellationToken);
        return tempFilePath;
    }

    public Task CancelAsync(int scriptRunId, CancellationToken cancellationToken)
    {
        if (_runningProcesses.TryGetValue(scriptRunId, out var process))
        {
            TryKill(process);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// The catch also covers a process that was never started, where HasExited throws, and one that
    /// exits between the check and Kill.
    /// </summary>
    private static void TryKill(Process? process)
    {
        if (process is null)
            return;

        try
        {
            // entireProcessTree also ends children the script spawned, such as a docker client.
            if (!process.HasExited)
                process.Kill(entireProcessTree: true);
        }
        catch
        {
            // best effort
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch
        {
            // best-effort cleanup
        }
    }

    private static void TryDeleteDirectory(string? path)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(path) && Directory.Exists(path))
                Directory.Delete(path, recursive: true);
        }
        catch
        {
            // best-effort cleanup
        }
    }
}
