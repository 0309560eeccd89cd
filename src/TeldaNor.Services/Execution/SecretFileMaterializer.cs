using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TeldaNor.Core.Enums;
using TeldaNor.Core.Executions;
using TeldaNor.Core.Runtimes;

namespace TeldaNor.Services.Execution;

/// <summary>
/// Writes credential files into the run temp directory. Files live beside the
/// script, are mounted read-only at <c>/teldanor/creds</c> for Docker runtimes,
/// and use host paths for local runtimes.
/// </summary>
public static class SecretFileMaterializer
{
    /// <summary>
    /// Returns a new options object when files are written, leaving the input unchanged. A null
    /// input yields empty options, which drops the script type.
    /// </summary>
    public static async Task<ScriptExecutionOptions> MaterializeAsync(
        string tempDirectory,
        Runtime runtime,
        ScriptExecutionOptions? options,
        CancellationToken cancellationToken)
    {
        if (options is null)
            return new ScriptExecutionOptions();

        // With no secret files or no temp directory, the options come back unchanged.
        if (options.SecretFiles.Count == 0 || string.IsNullOrWhiteSpace(tempDirectory))
            return options;

        var credsDirectory = Path.Combine(tempDirectory, "creds");
        Directory.CreateDirectory(credsDirectory);

        var environment = options.Environment.ToList();
        var extraDockerArgs = options.ExtraDockerArgs.ToList();
        var isDocker = runtime.Type == RuntimeType.Docker;

        foreach (var file in options.SecretFiles)
        {
            // Only the name's last part is used, so a name with directory parts or an absolute
            // path still lands in creds, where the mount path also points.
            var fileName = Path.GetFileName(file.FileName);
            var hostPath = Path.Combine(credsDirectory, fileName);
            await File.WriteAllTextAsync(hostPath, file.Content, cancellationToken);

            var pathForScript = isDocker
                ? $"/teldanor/creds/{fileName}"
                : hostPath;

            // Each file's environment variable holds the path the script sees: the mount path in
            // Docker, the host path locally.
            environment.Add(new RunEnvironmentVariable(file.EnvironmentName, pathForScript));
        }

        if (isDocker)
        {
            // The two inserts at index 0 leave "-v", mount first, ahead of any existing extra
            // arguments.
            extraDockerArgs.Insert(0, $"{credsDirectory}:/teldanor/creds:ro");
            extraDockerArgs.Insert(0, "-v");
        }

        return new ScriptExecutionOptions
        {
            ScriptType = options.ScriptType,
            Environment = environment,
            ExtraDockerArgs = extraDockerArgs,
            SecretFiles = options.SecretFiles,
        };
    }
}
