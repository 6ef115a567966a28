/*
 * Hosts the web panels as WebView2 controls on the canvas over the hub page. Each panel is made on
 * first use, with its data in the given folder, and SetLayout places the listed ones at the page's
 * rectangles and hides the rest. External opens go to the default browser through ExternalBrowser.
 * Every call is marshalled onto the UI thread; finished navigations are published as web.navigated.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using AIHub.Core;
using AIHub.Core.Web;
using Microsoft.Web.WebView2.Wpf;

namespace AIHub.App;

/// <summary>Webパネルを画面の上に置くホスト。</summary>
internal sealed class WebPanelHost : IWebPanelHost
{
    private readonly Dispatcher _dispatcher;
    private readonly Canvas _canvas;
    private readonly string _dataDir;
    private readonly ExternalBrowser _browser;
    private readonly IHubEvents _events;
    private readonly Dictionary<string, WebView2> _views = [];

    public WebPanelHost(Dispatcher dispatcher, Canvas canvas, string dataDir, ExternalBrowser browser, IHubEvents events)
    {
        _dispatcher = dispatcher;
        _canvas = canvas;
        _dataDir = dataDir;
        _browser = browser;
        _events = events;
    }

    public void Navigate(string id, string url) => _dispatcher.Invoke(() => View(id).Source = new Uri(url));

    public void Reload(string id) => _dispatcher.Invoke(() => View(id).Reload());

    public void Back(string id) => _dispatcher.Invoke(() =>
    {
        var view = View(id);
        if (view.CanGoBack) view.GoBack();
    });

    public void SetLayout(IReadOnlyList<PanelRect> panels) => _dispatcher.Invoke(() =>
    {
        // Panels missing from the list stay alive but hidden, so their pages keep their state.
        foreach (var view in _views.Values) view.Visibility = Visibility.Collapsed;
        foreach (var p in panels)
        {
            var view = View(p.Id);
            Canvas.SetLeft(view, p.X);
            Canvas.SetTop(view, p.Y);
            view.Width = p.Width;
            view.Height = p.Height;
            view.Visibility = Visibility.Visible;
        }
    });

    public void CopyToClipboard(string text) => _dispatcher.Invoke(() => Clipboard.SetText(text));

    public Task<bool> OpenExternalAsync(string id, string url) => _browser.OpenAsync(url);

    private WebView2 View(string id)
    {
        if (_views.TryGetValue(id, out var view)) return view;
        view = new WebView2
        {
            CreationProperties = new CoreWebView2CreationProperties { UserDataFolder = _dataDir },
            Visibility = Visibility.Collapsed,
        };
        view.NavigationCompleted += (_, _) => _events.Publish(WebCommands.Navigated, new { Id = id, Url = view.Source?.AbsoluteUri });
        _views[id] = view;
        _canvas.Children.Add(view);
        return view;
    }
}
