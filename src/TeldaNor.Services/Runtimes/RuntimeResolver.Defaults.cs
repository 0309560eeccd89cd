using TeldaNor.Core.Enums;
using TeldaNor.Core.Runtimes;

namespace TeldaNor.Services.Runtimes;

public partial class RuntimeResolver
{
    /// <summary>
    /// Bypass keeps the machine's execution policy from refusing the unsigned temp script.
    /// </summary>
    private const string PowerShellArguments = "-NoProfile -ExecutionPolicy Bypass -File {scriptFile}";

    private readonly Dictionary<ScriptType, Runtime> _scriptTypeRuntimeMap;
}
