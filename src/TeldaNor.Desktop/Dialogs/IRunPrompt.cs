/*
 * Contract for asking the user how to run a script, given its name, type and optional Docker
 * image, content, id and execution target. One method returns a run request directly; the other
 * returns the options view model.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using TeldaNor.Core.Enums;
using TeldaNor.Core.Executions;
using TeldaNor.Desktop.ViewModels;

namespace TeldaNor.Desktop.Dialogs;

public interface IRunPrompt
{
    /// <summary>
    /// The nullable result means callers must handle getting no request back. The optional owner
    /// sets which window the prompt belongs to.
    /// </summary>
    Task<RunEnvironmentRequest?> PromptAsync(
        string scriptName,
        ScriptType scriptType,
        string? preferredDockerImage = null,
        string? scriptContent = null,
        Guid? scriptId = null,
        Window? owner = null,
        ExecutionTarget? executionTarget = null);

    /// <summary>
    /// This method takes no owner window and returns the options model rather than a finished
    /// request.
    /// </summary>
    Task<RunOptionsViewModel?> CreateOptionsAsync(
        string scriptName,
        ScriptType scriptType,
        string? preferredDockerImage = null,
        string? scriptContent = null,
        Guid? scriptId = null,
        ExecutionTarget? executionTarget = null);
}
