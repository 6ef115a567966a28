/*
 * Names every folder and file the hub keeps under one per-user root. EnsureCreated makes the
 * folders; the files are created by the stores that own them.
 */
namespace AIHub.Core;

public sealed class AppPaths(string localRoot)
{
    public string LocalRoot { get; } = localRoot;
    public string DatabaseFile => Path.Combine(LocalRoot, "chats.db");
    public string SettingsFile => Path.Combine(LocalRoot, "settings.json");
    public string SecretsFile => Path.Combine(LocalRoot, "secrets.dat");
    public string KeyFile => Path.Combine(LocalRoot, "secrets.key");
    public string CustomWallpaperDir => Path.Combine(LocalRoot, "wallpapers");
    public string WebViewDataDir => Path.Combine(LocalRoot, "webview");
    public string LogsDir => Path.Combine(LocalRoot, "logs");

    /// <summary>%LOCALAPPDATA%\AIHub (on other systems the matching local data folder).</summary>
    public static AppPaths ForCurrentUser() => new(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AIHub"));

    public void EnsureCreated()
    {
        foreach (var dir in new[] { LocalRoot, CustomWallpaperDir, WebViewDataDir, LogsDir })
            Directory.CreateDirectory(dir);
    }
}
