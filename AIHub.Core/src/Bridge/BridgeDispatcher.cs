/*
 * Runs the page's JSON-RPC requests that arrive on the channel: each names a registered command,
 * whose handler gets the params object and whose result goes back under the same id. A
 * HubException answers with its code and message; any other exception is logged and answered as
 * "internal". Events go out as notifications without an id.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AIHub.Core.Bridge;

/// <summary>ブリッジの受け口。名前でハンドラを引き、結果か誤りを返す。</summary>
public sealed class BridgeDispatcher : IHubEvents
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    private readonly Dictionary<string, Func<JsonElement, Task<object?>>> _handlers = new();
    private readonly IUiChannel _channel;
    private readonly Action<string, Exception> _log;
    private readonly Action<string, string, string> _fail;

    public BridgeDispatcher(IUiChannel channel, Action<string, Exception> log, Action<string, string, string> fail)
    {
        _channel = channel;
        _log = log;
        _fail = fail;
        _channel.Received += json => _ = HandleAsync(json);
    }

    public void Register(string name, Func<JsonElement, Task<object?>> handler) => _handlers[name] = handler;

    public void Publish(string name, object? data) =>
        Send(new Dictionary<string, object?> { ["jsonrpc"] = "2.0", ["method"] = name, ["params"] = data });

    private async Task HandleAsync(string json)
    {
        string method = "";
        JsonElement id;
        JsonElement args;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            id = root.GetProperty("id").Clone();
            method = root.GetProperty("method").GetString() ?? "";
            args = root.TryGetProperty("params", out var p) ? p.Clone() : default;
        }
        catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            _log("bridge", e);
            return;
        }

        var reply = new Dictionary<string, object?> { ["jsonrpc"] = "2.0", ["id"] = id };
        try
        {
            if (!_handlers.TryGetValue(method, out var handler))
                throw new HubException("unknownMethod", $"{method} はありません。");
            reply["result"] = await handler(args);
        }
        catch (Exception e)
        {
            var (code, message) = e is HubException h ? (h.Code, h.Message) : ("internal", "内部の誤りです。");
            if (e is not HubException) _log(method, e);
            _fail(method, code, message);
            reply["error"] = new { code, message };
        }
        Send(reply);
    }

    private void Send(object message) => _channel.Send(JsonSerializer.Serialize(message, Json));
}
