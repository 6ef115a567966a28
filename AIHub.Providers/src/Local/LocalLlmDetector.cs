/*
 * Asks each configured local server for its models in parallel and flattens the answers, in server
 * order, into one list tagged with the server's id, name and base URL. A server that errors or
 * stays silent past the probe timeout contributes no models instead of failing the whole
 * detection. For example, three servers where only one answers with two models give two entries.
 */
using AIHub.Core.Catalog;
using AIHub.Core.Models;
using AIHub.Providers.Api;

namespace AIHub.Providers.Local;

public sealed class LocalLlmDetector(HttpClient http, IReadOnlyList<LocalServerDefinition> servers)
{
    /// <summary>Probes every configured server and returns the models those that answer provide.</summary>
    public async Task<IReadOnlyList<LocalModel>> DetectAsync(CancellationToken ct) =>
        (await Task.WhenAll(servers.Select(s => ProbeAsync(s, ct)))).SelectMany(r => r).ToList();

    private async Task<IReadOnlyList<LocalModel>> ProbeAsync(LocalServerDefinition server, CancellationToken ct)
    {
        // Bounded: a server that accepts the connection but never answers must not hold up the app.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(ProbeTimeout);

        try
        {
            var client = new OpenAiCompatibleClient(http, server.BaseUrl, apiKey: null, "local:" + server.Id);
            return (await client.ListModelsAsync(timeout.Token))
                .Select(m => new LocalModel(server.Id, server.Name, server.BaseUrl, m))
                .ToList();
        }
        catch (Exception e) when ((e is ProviderException or OperationCanceledException) &&
                                  !ct.IsCancellationRequested)
        {
            // The filter excludes the caller's own cancellation, so that still propagates. Only a
            // server error or the two-second probe timeout ends here as an empty list.
            return [];
        }
    }

    /// <summary>How long to wait before giving a server up as not running.</summary>
    public static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(2);
}

/// <param name="ServerId">Stable id of the server the model lives on — part of the provider id.</param>
public sealed record LocalModel(string ServerId, string ServerName, string BaseUrl, string Model);
