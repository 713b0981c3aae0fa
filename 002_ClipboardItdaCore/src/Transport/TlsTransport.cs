using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using ClipboardItda.Core.Security;
using ClipboardItda.Core.Wire;

namespace ClipboardItda.Core.Transport;

/// <summary>
/// The LAN route: one exchange per TCP connection, TLS as the client, the server accepted only
/// when its certificate's fingerprint is the endpoint's pin. Chain and host name are not checked:
/// the pin is the trust.
/// </summary>
/// <remarks>
/// Failures are <see cref="TransportFailure"/>s naming the stage they met: up to and including
/// the certificate pin nothing of the request has left this machine (<c>not_sent</c>); from the
/// request write on, whether the phone got it is <c>unknown</c>.
/// </remarks>
public sealed class TlsTransport : ITransport
{
    private const int ChunkBytes = 81920;
    private readonly AddressPolicy _policy;

    public TlsTransport(AddressPolicy policy)
    {
        _policy = policy;
    }

    public Task<JsonObject> ExchangeAsync(TransportEndpoint endpoint, JsonObject request, TimeSpan timeout, CancellationToken cancellationToken = default)
        => RunAsync(endpoint, timeout, false, cancellationToken, async connection =>
        {
            await connection.SendAsync(request);
            return await connection.ReceiveAsync();
        });

    public Task<JsonObject> UploadAsync(TransportEndpoint endpoint, JsonObject request, ReadOnlyMemory<byte> body, TimeSpan timeout, CancellationToken cancellationToken = default)
        => RunAsync(endpoint, timeout, false, cancellationToken, async connection =>
        {
            await connection.SendAsync(request);
            await connection.Stream.WriteAsync(body, connection.Token);
            await connection.Stream.FlushAsync(connection.Token);
            return await connection.ReceiveAsync();
        });

    /// <summary>A reply that declares <c>binary_bytes</c> is followed by that many raw bytes.</summary>
    public Task<BinaryExchangeResult> DownloadAsync(TransportEndpoint endpoint, JsonObject request, int maximumBodyBytes, TimeSpan timeout, CancellationToken cancellationToken = default)
        => RunAsync(endpoint, timeout, false, cancellationToken, async connection =>
        {
            await connection.SendAsync(request);
            var reply = await connection.ReceiveAsync();
            var declared = reply["binary_bytes"] is JsonValue value && value.TryGetValue<long>(out var length) ? length : 0;
            if (declared < 0 || declared > maximumBodyBytes)
            {
                throw connection.Fail("BODY_TOO_LARGE", TransportStage.ResponseValidate, "The phone declared a body larger than this request takes.");
            }

            var body = new byte[declared];
            connection.Stage = TransportStage.ResponseRead;
            await TransportFraming.ReadExactlyAsync(connection.Stream, body, connection.Token);
            return new BinaryExchangeResult(reply, body);
        });

    /// <summary>
    /// A <c>file_stream</c> reply is followed by <c>file_bytes</c> raw bytes, written to
    /// <paramref name="destination"/> while their SHA-256 and count are taken. Any other reply is
    /// returned as it is, with nothing written.
    /// </summary>
    public Task<FileStreamResult> ReceiveFileAsync(TransportEndpoint endpoint, JsonObject request, string destination, long maximumBytes, TimeSpan idleTimeout, IProgress<long>? progress = null, CancellationToken cancellationToken = default)
        => RunAsync(endpoint, idleTimeout, true, cancellationToken, async connection =>
        {
            await connection.SendAsync(request);
            var reply = await connection.ReceiveAsync();
            if (!HasStatus(reply, "file_stream"))
            {
                return new FileStreamResult(reply, 0, Convert.ToHexStringLower(SHA256.HashData(ReadOnlySpan<byte>.Empty)));
            }

            if (reply["file_bytes"] is not JsonValue value || !value.TryGetValue<long>(out var length) || length < 0 || length > maximumBytes)
            {
                throw connection.Fail("INVALID_RESPONSE", TransportStage.ResponseValidate, "The phone declared a file this request does not take.");
            }

            connection.Stage = TransportStage.ResponseRead;
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            FileStream file;
            try { file = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None, ChunkBytes, useAsync: true); }
            catch (Exception failure) when (failure is IOException or UnauthorizedAccessException)
            {
                throw connection.Fail("FILE_WRITE_FAILED", TransportStage.ResponseRead, "The file could not be written here.", failure);
            }

            await using (file)
            {
                var chunk = new byte[ChunkBytes];
                for (long received = 0; received < length;)
                {
                    connection.Restart();
                    var read = await connection.Stream.ReadAsync(chunk.AsMemory(0, (int)Math.Min(chunk.Length, length - received)), connection.Token);
                    if (read == 0)
                    {
                        throw new InvalidDataException("The phone stopped in the middle of the file.");
                    }

                    hash.AppendData(chunk, 0, read);
                    try { await file.WriteAsync(chunk.AsMemory(0, read), connection.Token); }
                    catch (Exception failure) when (failure is IOException or UnauthorizedAccessException)
                    {
                        throw connection.Fail("FILE_WRITE_FAILED", TransportStage.ResponseRead, "The file could not be written here.", failure);
                    }

                    received += read;
                    progress?.Report(received);
                }
            }

            return new FileStreamResult(reply, length, Convert.ToHexStringLower(hash.GetHashAndReset()));
        });

    /// <summary>
    /// The request, then the phone's first reply; only a <c>file_ready</c> one is followed by the
    /// file's bytes and the phone's final reply. Otherwise the final reply is empty.
    /// </summary>
    public Task<FilePutExchange> SendFileAsync(TransportEndpoint endpoint, JsonObject request, string source, long bytes, TimeSpan idleTimeout, IProgress<long>? progress = null, CancellationToken cancellationToken = default)
        => RunAsync(endpoint, idleTimeout, true, cancellationToken, async connection =>
        {
            await connection.SendAsync(request);
            var ready = await connection.ReceiveAsync();
            if (!HasStatus(ready, "file_ready"))
            {
                return new FilePutExchange(ready, new JsonObject());
            }

            connection.Stage = TransportStage.RequestWrite;
            await using (var file = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, ChunkBytes, useAsync: true))
            {
                var chunk = new byte[ChunkBytes];
                for (long sent = 0; sent < bytes;)
                {
                    var read = await file.ReadAsync(chunk.AsMemory(0, (int)Math.Min(chunk.Length, bytes - sent)), connection.Token);
                    if (read == 0)
                    {
                        throw connection.Fail("FILE_READ_FAILED", TransportStage.RequestWrite, "The file ended before its size.");
                    }

                    connection.Restart();
                    await connection.Stream.WriteAsync(chunk.AsMemory(0, read), connection.Token);
                    sent += read;
                    progress?.Report(sent);
                }
            }

            await connection.Stream.FlushAsync(connection.Token);
            return new FilePutExchange(ready, await connection.ReceiveAsync());
        });

    private static bool HasStatus(JsonObject reply, string status)
        => reply["status"] is JsonValue value && value.TryGetValue<string>(out var text) && text == status;

    private async Task<T> RunAsync<T>(TransportEndpoint endpoint, TimeSpan limit, bool idle, CancellationToken cancellationToken, Func<Connection, Task<T>> work)
    {
        endpoint.Validate(_policy);
        using var timer = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        await using var connection = new Connection(timer, limit, idle);
        try
        {
            await connection.OpenAsync(endpoint);
            return await work(connection);
        }
        catch (TransportFailure)
        {
            throw;
        }
        catch (OperationCanceledException cancelled) when (!cancellationToken.IsCancellationRequested)
        {
            throw connection.Fail("TIMEOUT", connection.Stage, "The phone did not answer in time.", cancelled);
        }
        catch (WireFormatException invalid)
        {
            throw connection.Fail("INVALID_RESPONSE", TransportStage.ResponseValidate, invalid.Message, invalid);
        }
        catch (Exception error) when (error is IOException or InvalidDataException or SocketException or AuthenticationException or ObjectDisposedException)
        {
            var code = connection.Stage switch
            {
                TransportStage.TcpConnect => "CONNECT_FAILED",
                TransportStage.CertificatePin => "CERTIFICATE_PIN_MISMATCH",
                _ when error is InvalidDataException => "INVALID_RESPONSE",
                _ => "CONNECTION_LOST",
            };
            throw connection.Fail(code, connection.Stage, error.Message, error);
        }
    }

    /// <summary>One TCP connection and its TLS session, and the stage the exchange has reached.</summary>
    private sealed class Connection(CancellationTokenSource timer, TimeSpan limit, bool idle) : IAsyncDisposable
    {
        private readonly TcpClient _client = new(AddressFamily.InterNetwork);
        private SslStream? _tls;

        public string Stage { get; set; } = TransportStage.Preflight;

        public Stream Stream => _tls ?? throw new InvalidOperationException("The connection is not open.");

        public CancellationToken Token => timer.Token;

        public async Task OpenAsync(TransportEndpoint endpoint)
        {
            // For a whole exchange the limit runs once from here; for a file it runs again before
            // every wait for bytes.
            timer.CancelAfter(limit);
            Stage = TransportStage.TcpConnect;
            await _client.ConnectAsync(IPAddress.Parse(endpoint.Host), endpoint.Port, Token);
            Stage = TransportStage.CertificatePin;
            _tls = new SslStream(_client.GetStream(), leaveInnerStreamOpen: false);
            await _tls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
            {
                TargetHost = endpoint.Host,
                RemoteCertificateValidationCallback = (_, certificate, _, _) => certificate is not null
                    && CertificateFingerprint.Matches(endpoint.Fingerprint, CertificateFingerprint.Compute(certificate.GetRawCertData())),
            }, Token);
            Stage = TransportStage.RequestWrite;
        }

        public void Restart()
        {
            if (idle)
            {
                timer.CancelAfter(limit);
            }
        }

        public async Task SendAsync(JsonObject request)
        {
            Stage = TransportStage.RequestWrite;
            Restart();
            await TransportFraming.WriteAsync(Stream, request, Token);
        }

        public async Task<JsonObject> ReceiveAsync()
        {
            Stage = TransportStage.ResponseRead;
            Restart();
            return await TransportFraming.ReadAsync(Stream, Token);
        }

        public TransportFailure Fail(string code, string stage, string message, Exception? cause = null)
        {
            var delivery = stage is TransportStage.Preflight or TransportStage.TcpConnect or TransportStage.CertificatePin
                ? TransportDelivery.NotSent
                : TransportDelivery.Unknown;
            return new TransportFailure(code, stage, delivery, message, cause);
        }

        public async ValueTask DisposeAsync()
        {
            if (_tls is not null)
            {
                await _tls.DisposeAsync();
            }

            _client.Dispose();
        }
    }
}
