using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shell;
using AIHub.Core;
using AIHub.Core.Bridge;
using AIHub.Core.Catalog;
using AIHub.Core.Chats;
using AIHub.Core.Notices;
using AIHub.Core.Settings;
using AIHub.Core.Ui;
using AIHub.Core.Web;
using AIHub.Providers;
using AIHub.Providers.Api;
using AIHub.Providers.ClaudeCode;
using AIHub.Providers.Http;
using H.NotifyIcon;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace AIHub.App;

internal sealed class MainWindow : Window
{
    /// <summary>
    /// Width of the resize band in device-independent pixels. It is also used as the root margin so
    /// the hosted web view does not cover that band.
    /// </summary>
    private const int EdgeDip = 5;
    private const int SwShowNormal = 1;

    private readonly AppPaths _paths = AppPaths.ForCurrentUser();
    /// <summary>
    /// Same color as the window Background set in the constructor, so the area looks uniform before
    /// the page paints.
    /// </summary>
    private readonly WebView2 _hub = new() { DefaultBackgroundColor = System.Drawing.Color.FromArgb(255, 16, 18, 24) };
    /// <summary>
    /// Shares the Grid cell with _hub and is added after it, so it sits on top. WebPanelHost places
    /// panels on it, and ClipToBounds keeps them inside the window.
    /// </summary>
    private readonly Canvas _panels = new() { ClipToBounds = true };
    private readonly UiResources _ui = new(typeof(UiResources).Assembly);
    private readonly HotkeyService _hotkey = new();
    private ProviderRegistry _registry;
    private ChatStore _chats;
    private SettingsStore _settings;
    private TaskbarIcon _tray;
    /// <summary>
    /// Set just before Close by the tray's exit item or the update restart, so the Closing handler
    /// lets the window close instead of hiding it to the tray.
    /// </summary>
    private bool _exiting;

    public MainWindow()
    {
        Title = "AIHub";
        Width = 1400;
        Height = 860;
        MinWidth = 900;
        MinHeight = 600;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = new SolidColorBrush(Color.FromRgb(16, 18, 24));
        // With no window style and a caption height of 0 there is no system title bar. Moving the
        // window goes through the window.startDrag command instead.
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.CanResize;
        WindowChrome.SetWindowChrome(this, new WindowChrome
        {
            CaptionHeight = 0,
            ResizeBorderThickness = new Thickness(EdgeDip),
            GlassFrameThickness = new Thickness(0),
            UseAeroCaptionButtons = false,
        });

        var root = new Grid { Margin = new Thickness(EdgeDip) };
        root.Children.Add(_hub);
        root.Children.Add(_panels);
        Content = root;

        StateChanged += (_, _) =>
        {
            // A maximized window overhangs the screen edges by its frame, so a wider margin keeps
            // content visible. In the normal state the margin matches the resize band.
            root.Margin = WindowState == WindowState.Maximized ? new Thickness(8) : new Thickness(EdgeDip);
        };
        Loaded += async (_, _) =>
        {
            // Makes sure the window is on screen before the long startup below awaits.
            ShowIfHidden();
            await StartAsync();
        };
        Closing += (_, e) =>
        {
            // Before StartAsync assigns _settings, or before the tray exists, this test is false
            // and the window really closes.
            if (!_exiting && _tray is not null && (_settings?.Load().CloseToTray ?? false))
            {
                e.Cancel = true;
                Hide();
            }
        };
        Closed += (_, _) =>
        {
            // Null-conditional calls cover a close that happens before StartAsync has created
            // these objects.
            _hotkey.Dispose();
            _tray?.Dispose();
            _registry?.Dispose();
            _chats?.Dispose();
        };
    }

    private void ShowIfHidden()
    {
        var handle = new WindowInteropHelper(this).Handle;
        if (!NativeMethods.IsWindowVisible(handle))
        {
            NativeMethods.ShowWindow(handle, SwShowNormal);
        }
    }

    public void BringToFront()
    {
        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }

        // Show also undoes a Hide done by close-to-tray. SetForegroundWindow then asks the system
        // to raise the window over other apps.
        Show();
        Activate();
        NativeMethods.SetForegroundWindow(new WindowInteropHelper(this).Handle);
    }

    private async Task StartAsync()
    {
        // Folders must exist before the stores below open their files.
        _paths.EnsureCreated();
        var settings = new SettingsStore(_paths);
        var secrets = new SecretStore(_paths, new DpapiSecretCipher());
        // The delegate reads RecordHistory each time it is called, so a settings change takes
        // effect without rebuilding the store.
        _chats = new ChatStore(_paths.DatabaseFile, () => settings.Load().RecordHistory, TimeProvider.System);
        var channel = new WebViewUiChannel(Dispatcher);
        var dispatcher = new BridgeDispatcher(
            channel,
            Log,
            (name, code, message) => LogText($"fail {name} {code}: {message}"));
        var dialogs = new Dialogs(Dispatcher, () => this);
        var http = HttpClients.Create();

        _registry = new ProviderRegistry(new ProviderRegistryDeps(
            CatalogLoader.LoadBundled,
            settings,
            secrets,
            http,
            dispatcher,
            ApiClientFactory.Create(http),
            ClaudeCodeLocator.ForCurrentMachine,
            new ProcessRunner(null),
            dialogs.OpenUrl,
            dialogs.OpenLoginConsole,
            File.Exists,
            path =>
            {
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true })?.Dispose();
            },
            null,
            null));
        var chatService = new ChatService(_chats, _registry, dispatcher, TimeProvider.System);
        // From here on the Closing handler can consult the CloseToTray setting.
        _settings = settings;

        // The update callback closes the window on the UI thread with _exiting set, so it is not
        // diverted to the tray.
        var updates = new AppUpdates(dispatcher, LogText, () =>
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                _exiting = true;
                Close();
            }));
        });
        HubCommands.RegisterAll(dispatcher, new HubServices(
            settings,
            secrets,
            _chats,
            chatService,
            _registry,
            dialogs,
            _paths,
            updates,
            (before, after) =>
            {
                // The hotkey is re-registered only when its value changed, and that work is
                // marshalled onto the window's dispatcher.
                if (before.Hotkey != after.Hotkey)
                {
                    Dispatcher.BeginInvoke(new Action(() => RegisterHotkey(after, dispatcher)));
                }
            }));
        RegisterHotkey(settings.Load(), dispatcher);
        // Started without awaiting. The flag is read through the delegate, so its current value is
        // used.
        updates.RunAutoAsync(() => settings.Load().AutoAppUpdates);
        CreateTray();

        var browser = new ExternalBrowser(() => new WindowInteropHelper(this).Handle);
        // Web panels keep their data in a "web" folder, separate from the hub page's "hub" folder
        // below.
        WebCommands.RegisterAll(
            dispatcher,
            settings,
            _chats,
            new WebPanelHost(Dispatcher, _panels, Path.Combine(_paths.WebViewDataDir, "web"), browser, dispatcher));
        // Every handler is registered before the page is navigated to at the end of this method.
        RegisterWindowCommands(dispatcher);

        var env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(_paths.WebViewDataDir, "hub"), null);
        await _hub.EnsureCoreWebView2Async(env);
        var core = _hub.CoreWebView2;
        core.Settings.IsZoomControlEnabled = false;
        core.Settings.IsStatusBarEnabled = false;
        core.Settings.AreHostObjectsAllowed = false;
        core.Settings.AreDevToolsEnabled = false;
        _hub.ZoomFactor = 1;
        if (Environment.GetEnvironmentVariable("AIHUB_TRACE") == "1")
        {
            channel.Trace = LogText;
        }

        channel.Attach(core);
        // The Runtime domain must be enabled for the exceptionThrown and consoleAPICalled events
        // below to be delivered.
        await core.CallDevToolsProtocolMethodAsync("Runtime.enable", "{}");
        core.GetDevToolsProtocolEventReceiver("Runtime.exceptionThrown").DevToolsProtocolEventReceived += (_, e) =>
        {
            LogText("ui.exception " + Truncate(e.ParameterObjectAsJson));
        };
        core.GetDevToolsProtocolEventReceiver("Runtime.consoleAPICalled").DevToolsProtocolEventReceived += (_, e) =>
        {
            // Only console calls whose JSON contains "type":"error" are logged, found by a plain
            // text match.
            if (e.ParameterObjectAsJson.Contains("\"type\":\"error\"", StringComparison.Ordinal))
            {
                LogText("ui.console " + Truncate(e.ParameterObjectAsJson));
            }
        };
        // Makes WebResourceRequested fire for this origin, so every request to it is answered by
        // Serve.
        core.AddWebResourceRequestedFilter(UiAssetResolver.Origin + "*", CoreWebView2WebResourceContext.All);
        core.WebResourceRequested += (_, e) =>
        {
            e.Response = Serve(env, new Uri(e.Request.Uri));
        };
        core.NavigationStarting += (_, e) =>
        {
            if (!e.Uri.StartsWith(UiAssetResolver.Origin, StringComparison.Ordinal))
            {
                e.Cancel = true;
                dialogs.OpenUrl(e.Uri);
            }
        };
        core.NewWindowRequested += (_, e) =>
        {
            // Pop-ups never open inside the web view.
            e.Handled = true;
            dialogs.OpenUrl(e.Uri);
        };
        core.Navigate(UiAssetResolver.Origin);

        // The provider refresh runs in the background after navigation. Its exceptions are logged
        // because nothing awaits this task.
        _ = Task.Run(async () =>
        {
            try
            {
                await _registry.RefreshAsync(CancellationToken.None);
            }
            catch (Exception ex)
            {
                Log("startup.refresh", ex);
            }
        });
    }

    /// <summary>
    /// Lookups run in order: user wallpaper, then embedded UI asset, then an inline notice page for
    /// "/" only, and 404 for anything else. For example, "/" with no matching embedded asset gets
    /// the notice page.
    /// </summary>
    private CoreWebView2WebResourceResponse Serve(CoreWebView2Environment env, Uri uri)
    {
        var wallpaper = UiAssetResolver.UserWallpaperName(uri);
        if (wallpaper is not null)
        {
            var file = Path.Combine(_paths.CustomWallpaperDir, wallpaper);
            if (!File.Exists(file))
            {
                return env.CreateWebResourceResponse(null, 404, "Not Found", "");
            }

            // The opened file stream is handed to WebView2 as the response body.
            return env.CreateWebResourceResponse(File.OpenRead(file), 200, "OK", Headers(UiAssetResolver.ContentTypeOf(wallpaper)));
        }

        if (_ui.Resolver.TryResolve(uri, out var asset))
        {
            return env.CreateWebResourceResponse(_ui.Open(asset.ResourceName), 200, "OK", Headers(asset.ContentType));
        }

        if (uri.AbsolutePath == "/")
        {
            var html = "<!doctype html><meta charset=utf-8><title>AIHub</title><body style=\"font-family:sans-serif;color:#ddd;background:#101218\"><p>画面のファイルが見つかりません。</p>";
            return env.CreateWebResourceResponse(new MemoryStream(Encoding.UTF8.GetBytes(html)), 200, "OK", Headers("text/html; charset=utf-8"));
        }

        return env.CreateWebResourceResponse(null, 404, "Not Found", "");
    }

    private static string Headers(string contentType)
    {
        // Every served response carries the same CSP, nosniff and no-cache headers. The header
        // lines are joined by CRLF with no trailing CRLF.
        return $"Content-Type: {contentType}\r\nContent-Security-Policy: {UiAssetResolver.ContentSecurityPolicy}\r\n"
               + "X-Content-Type-Options: nosniff\r\nCache-Control: no-cache";
    }

    private void RegisterHotkey(HubSettings settings, BridgeDispatcher events)
    {
        // When registration fails, a notice with an openSettings action is published to the page
        // instead. When the hotkey is pressed, the window is raised and hotkey.pressed is
        // published.
        if (!_hotkey.TryRegister(this, settings.Hotkey, () =>
            {
                BringToFront();
                events.Publish(HubEventNames.HotkeyPressed, new { });
            }))
        {
            events.Publish(HubEventNames.Notice, new Notice(
                "hotkeyInUse",
                $"呼び出しキー {settings.Hotkey} は、ほかのアプリが使っているため登録できませんでした。設定で変えられます。",
                [new NoticeAction("openSettings", "設定を開く")],
                null));
        }
    }

    private void CreateTray()
    {
        var menu = new ContextMenu();
        var open = new MenuItem { Header = "AIHub を開く" };
        open.Click += (_, _) => BringToFront();
        var exit = new MenuItem { Header = "終了" };
        exit.Click += (_, _) =>
        {
            // Setting _exiting first stops the Closing handler from hiding the window to the tray.
            _exiting = true;
            Close();
        };
        menu.Items.Add(open);
        menu.Items.Add(exit);

        _tray = new TaskbarIcon
        {
            ToolTipText = "AIHub",
            Icon = TrayIcon(),
            ContextMenu = menu,
        };
        _tray.TrayMouseDoubleClick += (_, _) => BringToFront();
        // Created explicitly because this icon is built in code rather than placed in a visual
        // tree.
        _tray.ForceCreate(false);
    }

    private static System.Drawing.Icon TrayIcon()
    {
        using var stream = typeof(MainWindow).Assembly.GetManifestResourceStream("AIHub.ico");
        // SM_CXSMICON
        var size = NativeMethods.GetSystemMetrics(49);
        // The icon is loaded at the system's small-icon size.
        return new System.Drawing.Icon(stream, size, size);
    }

    private void RegisterWindowCommands(BridgeDispatcher dispatcher)
    {
        // Each action runs synchronously on the UI thread through Dispatcher.Invoke and returns a
        // completed task with a null result.
        void Register(string name, Action<JsonElement> action)
        {
            dispatcher.Register(name, args =>
            {
                Dispatcher.Invoke(() => action(args));
                return Task.FromResult<object>(null!);
            });
        }

        Register("window.minimize", _ => WindowState = WindowState.Minimized);
        Register("window.maximize", _ =>
        {
            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        });
        Register("window.close", _ => Close());
        Register("window.startDrag", _ =>
        {
            var handle = new WindowInteropHelper(this).Handle;
            // Releasing mouse capture and then sending a caption click hands the drag over to the
            // system's window-move loop.
            NativeMethods.ReleaseCapture();
            // WM_NCLBUTTONDOWN, HTCAPTION
            NativeMethods.SendMessage(handle, 161, 2, IntPtr.Zero);
        });
        Register("window.setTopmost", args =>
        {
            // Topmost becomes true only when args has "on" set to JSON true. A missing property or
            // any other value gives false.
            Topmost = args.TryGetProperty("on", out var on) && on.ValueKind == JsonValueKind.True;
        });
    }

    private void Log(string command, Exception ex)
    {
        LogText($"{command} {ex.GetType().FullName}: {ex.Message}");
    }

    private static string Truncate(string text)
    {
        // Caps log payloads at 600 characters. For example, a 1000-character JSON string keeps its
        // first 600.
        return text.Length <= 600 ? text : text.Substring(0, 600);
    }

    private void LogText(string line)
    {
        try
        {
            // Writes one file per local date. An IOException is swallowed so a failed log write
            // does not break the caller.
            Directory.CreateDirectory(_paths.LogsDir);
            File.AppendAllText(
                Path.Combine(_paths.LogsDir, $"aihub-{DateTime.Now:yyyyMMdd}.log"),
                $"{DateTime.Now:O} {line}{Environment.NewLine}");
        }
        catch (IOException)
        {
        }
    }
}
