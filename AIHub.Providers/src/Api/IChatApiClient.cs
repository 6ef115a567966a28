/*
 * Contract for streaming reply deltas and listing model ids, plus a factory delegate that builds a
 * client from a provider definition and key.
 */
using AIHub.Core.Catalog;

namespace AIHub.Providers.Api;

public interface IChatApiClient
{
    IAsyncEnumerable<ApiDelta> StreamAsync(ApiChatRequest request, CancellationToken ct);

    /// <summary>利用可能モデルの列挙（/models）。</summary>
    Task<IReadOnlyList<string>> ListModelsAsync(CancellationToken ct);
}

public delegate IChatApiClient ChatApiClientFactory(ProviderDefinition def, string apiKey);
