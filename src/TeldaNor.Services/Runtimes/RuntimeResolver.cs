/*
 * Resolves a runtime from a fixed table built in the constructor, without launching any process. A
 * lookup miss returns an empty Runtime rather than null, and PowerShell is the only type whose
 * command is chosen again on every call. The async method simply wraps the synchronous result.
 */
using TeldaNor.Core.Enums;
using TeldaNor.Core.Runtimes;

namespace TeldaNor.Services.Runtimes;

public partial class RuntimeResolver : IRuntimeResolver
{
    public Runtime ResolveDefaultRuntime(ScriptType scriptType)
    {
        if (!_scriptTypeRuntimeMap.TryGetValue(scriptType, out var runtime))
        {
            return new Runtime();
        }

        if (scriptType == ScriptType.PowerShell)
        {
            // If CommandLocator.First returns null for both pwsh and powershell, Command becomes
            // an empty string, not null.
            runtime.Command = CommandLocator.First(["pwsh", "powershell"], null, null) ?? "";
        }

        return runtime;
    }

    public Task<Runtime> ResolveDefaultRuntimeAsync(ScriptType scriptType)
    {
        return Task.FromResult(ResolveDefaultRuntime(scriptType));
    }

    public RuntimeResolver()
    {
        // Bash is pinned to an absolute path while the other entries give a bare command name, and
        // TextSnippet carries a null Command.
        _scriptTypeRuntimeMap = new Dictionary<ScriptType, Runtime>
        {
            { ScriptType.Bash, new Runtime { Name = "bash", Command = "/bin/bash", Type = RuntimeType.LocalProcess } },
            { ScriptType.PowerShell, new Runtime { Name = "powershell", Command = "pwsh", Arguments = PowerShellArguments, Type = RuntimeType.LocalProcess } },

            { ScriptType.Python, new Runtime { Name = "python", Command = "python3", Type = RuntimeType.LocalProcess } },
            { ScriptType.JavaScript, new Runtime { Name = "node", Command = "node", Type = RuntimeType.LocalProcess } },
            { ScriptType.CSharp, new Runtime { Name = ".net", Command = "dotnet", Type = RuntimeType.LocalProcess } },

            { ScriptType.Sql, new Runtime { Name = "sql", Command = "sqlcmd", Type = RuntimeType.LocalProcess } },
            { ScriptType.TextSnippet, new Runtime { Name = "text", Command = null, Type = RuntimeType.LocalProcess } },
        };
    }
}
