/*
 * Opens a URL in a new window of the default browser and tiles every window it has opened beside
 * the hub. It reads the https handler from the registry, snapshots that browser's top-level
 * windows, launches it with a new-window argument, then polls until exactly one new window
 * appears. That handle joins _ours, and Arrange splits a strip beside the hub evenly among them.
 * _openGate lets only one opening run at a time, so two launches cannot blur the before-and-after
 * comparison.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using AIHub.Core.Web;

namespace AIHub.App;

/// <summary>既定のブラウザで新しい窓を開き、ハブの横に並べる。</summary>
internal sealed class ExternalBrowser
{
    /// <summary>新しい窓が出るのを待つ長さ。</summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(6);
    /// <summary>並べる窓ひとつあたりの幅（DIP）。</summary>
    private const int MinWidthDip = 480;

    private readonly Func<nint> _hubWindow;
    private readonly SemaphoreSlim _openGate = new(1, 1);
    /// <summary>
    /// Closed windows are removed only when a new one is added, under a lock on the list itself.
    /// </summary>
    private readonly List<nint> _ours = []; // ここで開いた窓

    public ExternalBrowser(Func<nint> hubWindow) => _hubWindow = hubWindow;

    /// <summary>開いて、並べ終えたら真。Chromium 系と Firefox だけ。</summary>
    public async Task<bool> OpenAsync(string url)
    {
        var browser = DefaultBrowser();
        if (browser is null)
        {
            // The page still opens through the shell, but false tells the caller that nothing was
            // tiled.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();
            return false;
        }
        await _openGate.WaitAsync();
        try
        {
            // The snapshot must be taken before the launch so the new window can be told apart.
            var before = BrowserWindows(browser.Value.ProcessName, browser.Value.WindowClass).ToHashSet();
            using (Process.Start(new ProcessStartInfo(browser.Value.Path)
            { UseShellExecute = false, ArgumentList = { browser.Value.NewWindowArgument, url } })) { }

            // Polls every 250 ms for up to six seconds, about 24 rounds.
            var deadline = DateTime.UtcNow + Wait;
            while (DateTime.UtcNow < deadline)
            {
                await Task.Delay(250);
                var fresh = BrowserWindows(browser.Value.ProcessName, browser.Value.WindowClass)
                    .Where(h => !before.Contains(h)).ToList();
                // Two or more new windows give up without arranging anything.
                if (fresh.Count > 1) return false; // どれが開いた窓か分からない
                if (fresh.Count == 1)
                {
                    lock (_ours)
                    {
                        _ours.RemoveAll(h => !NativeMethods.IsWindow(h)); // 閉じられた窓を外す
                        _ours.Add(fresh[0]);
                    }
                    return Arrange();
                }
            }
            return false;
        }
        finally { _openGate.Release(); }
    }

    /// <summary>開いた窓をハブの横に等分して並べる。</summary>
    private bool Arrange()
    {
        var hub = _hubWindow();
        // Fails when the hub has no handle yet or its rectangle cannot be read.
        if (hub == nint.Zero || !NativeMethods.GetWindowRect(hub, out var rect)) return false;
        var info = new NativeMethods.MonitorInfo { Size = Marshal.SizeOf<NativeMethods.MonitorInfo>() };
        if (!NativeMethods.GetMonitorInfo(NativeMethods.MonitorFromWindow(hub, NativeMethods.MonitorDefaultToNearest), ref info)) return false;
        // Scale factor against 96 DPI, e.g. 144 DPI gives 1.5.
        var scale = NativeMethods.GetDpiForWindow(hub) / 96.0;
        var window = new PixelRect(rect.Left, rect.Top, rect.Right - rect.Left, rect.Bottom - rect.Top);
        var work = new PixelRect(info.Work.Left, info.Work.Top,
            info.Work.Right - info.Work.Left, info.Work.Bottom - info.Work.Top);
        List<nint> mine;
        lock (_ours) mine = [.. _ours];
        // Requested width is 480 DIP times the scale times the window count, e.g. two windows at
        // 1.5 ask for 1440 px; a null group means nothing is moved.
        var group = PanelGeometry.PlaceBeside(window, work, (int)Math.Round(MinWidthDip * scale * mine.Count));
        if (group is not { } g) return false;
        // Integer division leaves the remainder unused, e.g. 1441 px over two windows gives 720
        // each.
        var each = g.Width / mine.Count;
        for (var i = 0; i < mine.Count; i++)
        {
            NativeMethods.ShowWindow(mine[i], NativeMethods.SwRestore); // 最小化していると動いても見えない
            // Windows are laid left to right in the order they were opened, all with the group's
            // top and height.
            NativeMethods.SetWindowPos(mine[i], nint.Zero, g.X + i * each, g.Y, each, g.Height,
                NativeMethods.SwpNoZOrder | NativeMethods.SwpNoActivate);
        }
        return true;
    }

    /// <summary>見えているトップレベルの窓のうち、そのクラスで、そのプロセスが動かしているもの。</summary>
    private static List<nint> BrowserWindows(string processName, string windowClass)
    {
        var found = new List<nint>();
        var buffer = new char[256];
        NativeMethods.EnumWindows((h, _) =>
        {
            // Skips hidden windows and owned ones such as dialogs, keeping only top-level browser
            // frames.
            if (!NativeMethods.IsWindowVisible(h) || NativeMethods.GetWindow(h, NativeMethods.GwOwner) != nint.Zero) return true;
            // GetClassName returns the number of characters copied, so the string holds only the
            // class name.
            if (new string(buffer, 0, NativeMethods.GetClassName(h, buffer, buffer.Length)) != windowClass) return true;
            NativeMethods.GetWindowThreadProcessId(h, out var pid);
            try
            {
                // The process is looked up for every matching window; one that exits in between is
                // skipped.
                using var proc = Process.GetProcessById((int)pid);
                if (string.Equals(proc.ProcessName, processName, StringComparison.OrdinalIgnoreCase)) found.Add(h);
            }
            catch (ArgumentException) { /* その間に終わった */ }
            return true;
        }, 0);
        return found;
    }

    /// <summary>既定のブラウザと、新しい窓で開く引数。分からなければ null。</summary>
    private static (string Path, string ProcessName, string NewWindowArgument, string WindowClass)? DefaultBrowser()
    {
        try
        {
            using var userChoice = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\https\UserChoice");
            if (userChoice?.GetValue("ProgId") is not string progId) return null;
            using var command = Registry.ClassesRoot.OpenSubKey(progId + @"\shell\open\command");
            if (command?.GetValue(null) is not string commandLine) return null;
            // A quoted command takes the text between the first pair of quotes; otherwise it takes
            // everything up to the first space.
            var path = commandLine.StartsWith('"') ? commandLine[1..commandLine.IndexOf('"', 1)] : commandLine.Split(' ')[0];
            if (!File.Exists(path)) return null;
            var name = Path.GetFileNameWithoutExtension(path).ToLowerInvariant();
            // Matching is on the lowercased file name, so any other browser returns null and falls
            // back to the shell.
            return name switch
            {
                "msedge" or "chrome" or "brave" or "vivaldi" or "opera" =>
                (path, name, "--new-window", "Chrome_WidgetWin_1"),
                "firefox" =>
                (path, name, "-new-window", "MozillaWindowClass"),
                _ => null,
            };
        }
        catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return null; // 読めなければ静かに既定どおり開く
        }
    }
}
