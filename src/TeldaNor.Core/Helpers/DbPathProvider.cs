namespace TeldaNor.Core.Helpers;

/// <summary>
/// Where the SQLite file lives: the user's local application data folder (on Linux
/// $XDG_DATA_HOME), under TeldaNor. The folder is created so SQLite can make the file.
/// </summary>
public static class DbPathProvider
{
    private const string FileName = "teldanor.db";

    public static string GetDbPath()
    {
        var folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
            "TeldaNor");
        Directory.CreateDirectory(folder);
        return Path.Combine(folder, FileName);
    }
}
