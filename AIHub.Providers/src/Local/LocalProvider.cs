/*
 * Streams chat answers from one model on a local server through an OpenAI-compatible client.
 * AskAsync rebuilds the conversation as alternating user and assistant messages and streams the
 * reply under an idle timeout. After each non-empty chunk it yields the growing text, then ends
 * with an update marked done that carries the last usage seen. Status reads Running while a reply
 * streams and is set back to NotInstalled when the stream ends, fails or is abandoned.
 */
using AIHub.Core.Models;
using AIHub.Providers.Api;
using AIHub.Providers.Http;

namespace AIHub.Providers.Local;

public sealed class LocalProvider(LocalModel model, HttpClient http) : IAiProvider
{
    public LocalModel Model { get; } = model;

    /// <summary>Output budget. Strictly a resource cap (memory/time on a local box), never the answer length.</summary>
    public const int MaxOutputTokens = 4096;

    /// <summary>
    /// Example: server id "ollama" and model "llama3" give "local:ollama:llama3".
    /// </summary>
    public string Id => "local:" + Model.ServerId + ":" + Model.Model;
    public string Name => Model.Model + "（" + Model.ServerName + "）";
    public ProviderKind Kind => ProviderKind.Local;

    private ProviderStatus _status = new(ProviderState.NeedsSetup, null, null);
    public ProviderStatus Status => _status;
    public event EventHandler<ProviderStatus>? StatusChanged;

    /// <summary>
    /// Returns the stored status as is; nothing is probed.
    /// </summary>
    public Task<ProviderStatus> EnsureReadyAsync(CancellationToken ct) => Task.FromResult(_status);
    public Task OpenAppAsync(CancellationToken ct) => Task.CompletedTask;

    private void SetStatus(ProviderStatus status)
    {
        _status = status;
        StatusChanged?.Invoke(this, status);
    }

    public async IAsyncEnumerable<ReplyUpdate> AskAsync(AskRequest request,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        var client = new OpenAiCompatibleClient(http, Model.BaseUrl, apiKey: null, Id);

        var messages = new List<ApiMessage>();
        foreach (var turn in request.History)
        {
            // Each past turn becomes two messages, so two turns plus the new prompt give five.
            messages.Add(new ApiMessage("user", turn.Prompt));
            messages.Add(new ApiMessage("assistant", turn.Reply));
        }
        messages.Add(new ApiMessage("user", request.Prompt));

        var api = new ApiChatRequest(Model.Model, messages, MaxOutputTokens);

        SetStatus(new ProviderStatus(ProviderState.Busy, null, null));
        var text = new System.Text.StringBuilder();
        UsageInfo? usage = null;
        try
        {
            await using var deltas = client.StreamAsync(api, ct)
                .WithIdleTimeout(ApiProvider.DefaultStallTimeout, Id, ct).GetAsyncEnumerator(ct);
            while (true)
            {
                bool next;
                // The catch wraps only MoveNextAsync because C# forbids yield return inside a try
                // block that has a catch clause.
                try { next = await deltas.MoveNextAsync(); }
                catch (ProviderException e) when (e.Code == ProviderErrorCode.InvalidKey)
                {
                    // Reading as "Anthropic rejected your key" is wrong for a local model: there is no key at all.
                    throw new ProviderException(Id, ProviderErrorCode.Unknown, Model.ServerName);
                }
                if (!next) break;

                // Usage is taken from any chunk that carries it, text or not, and a later value
                // replaces an earlier one.
                if (deltas.Current.Usage is not null) usage = deltas.Current.Usage;
                if (string.IsNullOrEmpty(deltas.Current.Text)) continue;

                text.Append(deltas.Current.Text);
                // Each update carries the whole text so far, not just the new chunk.
                yield return new ReplyUpdate(text.ToString(), Done: false, [], null, null);
            }

            yield return new ReplyUpdate(text.ToString(), Done: true, Array.Empty<WorkStep>(), usage, null);
        }
        finally
        {
            SetStatus(new ProviderStatus(ProviderState.NeedsSetup, null, null));
        }
    }
}
