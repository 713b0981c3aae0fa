/*
 * Declares how callers exchange JSON requests with a transport endpoint: a plain exchange, an
 * upload with a byte body, a download capped at a byte limit, and file streaming in both
 * directions.
 */
using System.Text.Json.Nodes;

namespace ClipboardItda.Core.Transport;
/// <summary>
/// Pairs the two JSON replies that SendFileAsync returns for one file send.
/// </summary>
public sealed record FilePutExchange(JsonObject Ready, JsonObject Final);
public interface ITransport
{
    Task<JsonObject> ExchangeAsync(TransportEndpoint endpoint, JsonObject request, TimeSpan timeout, CancellationToken cancellationToken = default);
    Task<JsonObject> UploadAsync(TransportEndpoint endpoint, JsonObject request, ReadOnlyMemory<byte> body, TimeSpan timeout, CancellationToken cancellationToken = default);
    Task<BinaryExchangeResult> DownloadAsync(TransportEndpoint endpoint, JsonObject request, int maximumBodyBytes, TimeSpan timeout, CancellationToken cancellationToken = default);
    /// <summary>
    /// The default body hands back an already faulted task instead of throwing, so a transport that
    /// doesn't override this fails only when the caller awaits it.
    /// </summary>
    Task<FileStreamResult> ReceiveFileAsync(TransportEndpoint endpoint, JsonObject request, string destination, long maximumBytes, TimeSpan idleTimeout, IProgress<long>? progress = null, CancellationToken cancellationToken = default)
        => Task.FromException<FileStreamResult>(StreamingUnavailable());
    Task<FilePutExchange> SendFileAsync(TransportEndpoint endpoint, JsonObject request, string source, long bytes, TimeSpan idleTimeout, IProgress<long>? progress = null, CancellationToken cancellationToken = default)
        => Task.FromException<FilePutExchange>(StreamingUnavailable());
    /// <summary>
    /// Both streaming defaults call this, so each failed call gets its own TransportFailure with
    /// the same code and message.
    /// </summary>
    private static TransportFailure StreamingUnavailable()
        => new TransportFailure("BINARY_TRANSPORT_UNAVAILABLE", "preflight", "not_sent", "This transport cannot stream files.", null);
}
