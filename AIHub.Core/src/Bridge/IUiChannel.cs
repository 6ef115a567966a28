/*
 * Carries raw JSON strings both ways between core and UI: Send goes out and Received comes in.
 */
namespace AIHub.Core.Bridge;

/// <summary>UI とのやりとりを、経路の種類から切り離したチャネル。</summary>
public interface IUiChannel
{
    void Send(string json);
    event Action<string> Received;
}
