/*
 * Runs the folder and image pickers on the UI dispatcher, owned by whatever window the owner
 * delegate returns at call time, and hands URLs or an executable path to the shell.
 */
using System.Windows;
using System.Windows.Threading;
using AIHub.Core.Bridge;
using Microsoft.Win32;

namespace AIHub.App;

/// <summary>OS のダイアログと、既定の経路での URL を開く。</summary>
internal sealed class Dialogs : IDialogs
{
    private readonly Dispatcher _dispatcher;
    private readonly Func<Window> _owner;

    public Dialogs(Dispatcher dispatcher, Func<Window> owner)
    {
        _dispatcher = dispatcher;
        _owner = owner;
    }

    public Task<string?> PickFolderAsync() => _dispatcher.InvokeAsync(() =>
    {
        var dialog = new OpenFolderDialog { Title = "作業フォルダを選ぶ" };
        // ShowDialog returns a nullable bool, so cancel and close both give null.
        return dialog.ShowDialog(_owner()) == true ? dialog.FolderName : null;
    }).Task;

    public Task<string?> PickImageAsync() => _dispatcher.InvokeAsync(() =>
    {
        var dialog = new OpenFileDialog
        {
            Title = "背景の画像を選ぶ",
            Filter = "画像|*.jpg;*.jpeg;*.png;*.webp",
        };
        return dialog.ShowDialog(_owner()) == true ? dialog.FileName : null;
    }).Task;

    public void OpenUrl(string url)
    {
        // Only absolute http and https addresses are opened; anything else is dropped silently.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https")) return;
        // Disposing releases only the handle; the started process keeps running.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri.AbsoluteUri)
        { UseShellExecute = true })?.Dispose();
    }

    public void OpenLoginConsole(string claudePath) =>
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(claudePath)
        { UseShellExecute = true })?.Dispose();
}
