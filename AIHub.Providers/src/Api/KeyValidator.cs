/*
 * Checks a key that is not yet stored by building a client from the given definition and key, then
 * listing models. The factory helper picks an Anthropic or OpenAI-compatible client by protocol.
 */
using AIHub.Core.Catalog;
using AIHub.Core.Models;

namespace AIHub.Providers.Api;

/// <summary>API キーの疎通確認。呼び出し側は保存前のキーで行うため、キーをプロバイダへ渡さず引数で受け取る。</summary>
public sealed class KeyValidator
{
    private ChatApiClientFactory _factory;

    public KeyValidator(ChatApiClientFactory factory)
    {
        _factory = factory;
    }

    /// <summary>成功時はモデル一覧。失敗時は <see cref="ProviderException"/> を投げる。</summary>
    public Task<IReadOnlyList<string>> ValidateAsync(ProviderDefinition def, string key, CancellationToken ct)
        => _factory(def, key).ListModelsAsync(ct);
}

public static class ApiClientFactory
{
    /// <summary>
    /// Any protocol other than Anthropic gets the OpenAI-compatible client. BaseUrl is dereferenced
    /// as non-null, and a null key becomes empty only for Anthropic.
    /// </summary>
    public static ChatApiClientFactory Create(HttpClient http) => (def, key) =>
        def.Protocol == ApiProtocol.Anthropic
            ? new AnthropicClient(http, def.BaseUrl!, key ?? "")
            : new OpenAiCompatibleClient(http, def.BaseUrl!, key, def.Id);
}
