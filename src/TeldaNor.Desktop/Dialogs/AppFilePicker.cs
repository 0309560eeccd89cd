/*
 * Opens native open and save dialogs on the main window, both limited to JSON files, and returns a
 * stream on the chosen file. Each method returns null when the user cancels, and the caller owns
 * the returned stream. Both throw InvalidOperationException when there is no classic desktop main
 * window.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;

namespace TeldaNor.Desktop.Dialogs;

public static class AppFilePicker
{
    private static readonly FilePickerFileType JsonType = new("TeldaNor state")
    {
        Patterns = ["*.json"],
        MimeTypes = ["application/json"],
    };

    public static async Task<Stream?> OpenReadJsonAsync(string title)
    {
        var storage = GetStorage();
        var files = await storage.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
            FileTypeFilter = [JsonType],
        });

        if (files.Count == 0)
            return null;

        // AllowMultiple is false, so at most one file comes back and only the first is opened.
        return await files[0].OpenReadAsync();
    }

    public static async Task<Stream?> OpenWriteJsonAsync(string title, string suggestedFileName)
    {
        var storage = GetStorage();
        var file = await storage.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = title,
            SuggestedFileName = suggestedFileName,
            FileTypeChoices = [JsonType],
            DefaultExtension = "json",
            ShowOverwritePrompt = true,
        });

        if (file is null)
            return null;

        return await file.OpenWriteAsync();
    }

    private static IStorageProvider GetStorage()
    {
        // Storage access comes from the main window, so this works only under the classic desktop
        // lifetime and only once a main window has been set.
        if (Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime { MainWindow: { } window })
            throw new InvalidOperationException("The main window is not available.");

        return window.StorageProvider;
    }
}
