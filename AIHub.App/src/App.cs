/*
 * Starts the program. Velopack handles its install and update hooks first; then one copy runs per
 * user: a second start only signals the first, which brings its window to the front, and exits.
 */
using System.Threading;
using System.Windows;
using Velopack;

namespace AIHub.App;

/// <summary>起動の入口。</summary>
internal sealed class App : Application
{
    private const string InstanceName = "AIHub.SingleInstance";

    [STAThread]
    public static void Main()
    {
        VelopackApp.Build().Run();
        using var mutex = new Mutex(true, InstanceName, out var first);
        using var wake = new EventWaitHandle(false, EventResetMode.AutoReset, InstanceName + ".Wake");
        if (!first)
        {
            wake.Set(); // 先に動いている方を前に出して終わる
            return;
        }
        var window = new MainWindow();
        ThreadPool.RegisterWaitForSingleObject(wake, (_, _) => window.Dispatcher.BeginInvoke(window.BringToFront), null, -1, false);
        new App().Run(window);
    }
}
