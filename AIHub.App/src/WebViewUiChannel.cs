/*
 * Carries the bridge's JSON over WebView2 web messages. The page posts strings with
 * chrome.webview.postMessage, which arrive as Received; Send posts a string back on the UI thread.
 * Until Attach, sends are dropped, because no page is there to read them.
 */
using System.Windows.Threading;
using AIHub.Core.Bridge;
using Microsoft.Web.WebView2.Core;

namespace AIHub.App;

/// <summary>WebView2 のメッセージで UI とやりとりするチャネル。</summary>
internal sealed class WebViewUiChannel : IUiChannel
{
    private readonly Dispatcher _dispatcher;
    private CoreWebView2? _core;

    public WebViewUiChannel(Dispatcher dispatcher) => _dispatcher = dispatcher;

    public event Action<string>? Received;

    /// <summary>設定すると、行き来する JSON を 1 行ずつ渡す。</summary>
    public Action<string>? Trace { get; set; }

    public void Attach(CoreWebView2 core)
    {
        _core = core;
        core.WebMessageReceived += (_, e) =>
        {
            string json;
            try { json = e.TryGetWebMessageAsString(); }
            catch (ArgumentException) { return; } // 文字列でない送りは扱わない
            Trace?.Invoke("ui> " + json);
            Received?.Invoke(json);
        };
    }

    public void Send(string json)
    {
        // Handlers finish on pool threads, while WebView2 must be called on its own thread.
        _dispatcher.BeginInvoke(() =>
        {
            if (_core is null) return;
            Trace?.Invoke("ui< " + json);
            _core.PostWebMessageAsString(json);
        });
    }
}
