/*
 * Builds a run options view model and shows it in a modal window, then returns the accepted
 * request or null. The view model gets the stored credentials, the managed Docker images and, for
 * a saved script, its parameter sets. CreateOptionsAsync does the building and can be called alone
 * to get a view model without a window. PromptAsync wires the view model's Close action to the
 * window, waits for the dialog to end and reads Accepted.
 */
using TeldaNor.Core.Credentials;
using TeldaNor.Core.Enums;
using TeldaNor.Core.Executions;
using TeldaNor.Core.Runtimes;
using TeldaNor.Core.Scripts;
using TeldaNor.Desktop.Preferences;
using TeldaNor.Desktop.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace TeldaNor.Desktop.Dialogs;

public sealed class RunPrompt : IRunPrompt
{
    private readonly ICloudCredentialService _credentials;
    private readonly IDockerImageService _images;
    private readonly IScriptService _scripts;
    private readonly UiPreferences _preferences;

    public RunPrompt(
        ICloudCredentialService credentials,
        IDockerImageService images,
        IScriptService scripts,
        UiPreferences preferences)
    {
        _credentials = credentials;
        _images = images;
        _scripts = scripts;
        _preferences = preferences;
    }

    public async Task<RunEnvironmentRequest?> PromptAsync(
        string scriptName,
        ScriptType scriptType,
        string? preferredDockerImage = null,
        string? scriptContent = null,
        System.Guid? scriptId = null,
        Window? owner = null,
        ExecutionTarget? executionTarget = null)
    {
        var viewModel = await CreateOptionsAsync(scriptName, scriptType, preferredDockerImage, scriptContent, scriptId, executionTarget);
        var window = new RunOptionsWindow { DataContext = viewModel };
        // Gives the view model a way to close its own window.
        viewModel.Close = () => window.Close();
        // The owner is the passed window, else the main window of a classic desktop lifetime; with
        // neither, this throws before the dialog is shown.
        var host = owner
            ?? (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow
            ?? throw new InvalidOperationException("Failed to show run options. Main window is null.");

        await window.ShowDialog(host);

        // Any close without acceptance yields null.
        return viewModel.Accepted ? viewModel.Request : null;
    }

    public async Task<RunOptionsViewModel> CreateOptionsAsync(
        string scriptName,
        ScriptType scriptType,
        string? preferredDockerImage = null,
        string? scriptContent = null,
        System.Guid? scriptId = null,
        ExecutionTarget? executionTarget = null)
    {
        var credentials = await _credentials.ListAsync();
        var images = await LoadImagesAsync();
        // A script with no id gets an empty set list, and below it also gets a null script
        // service.
        IReadOnlyList<ScriptParameterSet> parameterSets = scriptId is null
            ? System.Array.Empty<ScriptParameterSet>()
            : await _scripts.ListParameterSetsAsync(scriptId.Value);

        return new RunOptionsViewModel(
            scriptName,
            executionTarget ?? _preferences.LastExecutionTarget,
            scriptType,
            credentials,
            images,
            preferredDockerImage,
            scriptContent,
            scriptId,
            parameterSets,
            scriptId is null ? null : _scripts,
            _preferences.SetLastExecutionTargetAsync);
    }

    private async Task<IReadOnlyList<DockerManagedImage>> LoadImagesAsync()
    {
        try
        {
            var inventory = await _images.ListAsync();
            return inventory.Images;
        }
        catch
        {
            return System.Array.Empty<DockerManagedImage>();
        }
    }
}
