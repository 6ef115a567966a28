/*
 * Builds HttpClient instances with a 15-second connect limit and pooled connections recycled every
 * five minutes, leaving the overall deadline to each call's CancellationToken. ToProviderException
 * checks its arms in order. An existing ProviderException passes through unchanged. DNS or
 * connection failures and socket-caused request errors become NetworkError, and other request
 * errors become ProviderUnavailable. Timeouts and TaskCanceledException become NetworkError, and
 * anything else becomes MalformedResponse.
 */
using System.Net.Sockets;
using AIHub.Core.Models;

namespace AIHub.Providers.Http;

/// <summary>
/// HttpClient factory for cloud-API providers, plus mapping of transport faults to
/// <see cref="ProviderException"/>.
/// </summary>
public static class HttpClients
{
    /// <summary>
    /// This limit applies only to establishing a connection; once connected, time is bounded solely
    /// by the caller's token.
    /// </summary>
    public static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Recycling pooled connections lets a long-lived client pick up DNS changes.
    /// </summary>
    public static HttpClient Create() => new(new SocketsHttpHandler
    {
        ConnectTimeout = ConnectTimeout,
        PooledConnectionLifetime = TimeSpan.FromMinutes(5),
    })
    {
        // CancellationToken is the only overall cap — a fixed HttpClient.Timeout would cut
        // long generations.
        Timeout = System.Threading.Timeout.InfiniteTimeSpan,
    };

    // Transport faults only — an HTTP error status is not one (the caller maps it).
    public static ProviderException ToProviderException(Exception ex, string providerId) =>
        ex switch
        {
            ProviderException pe => pe,
            HttpRequestException { HttpRequestError: HttpRequestError.NameResolutionError or HttpRequestError.ConnectionError } =>
                new ProviderException(providerId, ProviderErrorCode.Offline, ex.Message),
            HttpRequestException when ex.InnerException is SocketException =>
                new ProviderException(providerId, ProviderErrorCode.Offline, ex.Message),
            HttpRequestException =>
                new ProviderException(providerId, ProviderErrorCode.ServerError, ex.Message),
            TimeoutException or TaskCanceledException =>
                new ProviderException(providerId, ProviderErrorCode.Offline, ex.Message),
            _ => new ProviderException(providerId, ProviderErrorCode.Unknown, ex.Message),
        };
}
