/*
 * Serves fixed byte bodies over TLS to tests. The constructor starts listening and launches an
 * accept loop that hands each connection to its own answering task. Serve registers bodies by
 * exact request path, Address builds the URL to call, and TrustingClient accepts only this
 * server's certificate. DisposeAsync cancels the loop, stops the listener and waits for the loop
 * to return.
 */
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace ClipboardItda.Tests.Support;

/// <summary>
/// A small HTTPS server on the test network answering GET requests for the paths it was given,
/// one request per connection.
/// </summary>
public sealed class HttpsTestServer : IAsyncDisposable
{
    /// <summary>
    /// Port 0 lets the system pick a free port, which Address reads back from LocalEndpoint.
    /// </summary>
    private readonly TcpListener _listener = new(TestNetwork.Address, 0);
    private readonly Dictionary<string, byte[]> _files = new(StringComparer.Ordinal);
    private readonly CancellationTokenSource _stop = new();
    private readonly Task _loop;

    public HttpsTestServer()
    {
        Certificate = ClipboardItda.Stubs.PhoneStandIn.SelfSigned("update-feed");
        _listener.Start();
        _loop = AcceptAsync();
    }

    public X509Certificate2 Certificate { get; }

    public Uri Address(string path) => new($"https://{TestNetwork.Host}:{((System.Net.IPEndPoint)_listener.LocalEndpoint).Port}{path}");

    /// <summary>
    /// A second call for the same path replaces the body; paths compare ordinally, so "/feed" and
    /// "/Feed" differ.
    /// </summary>
    public void Serve(string path, byte[] body) => _files[path] = body;

    /// <summary>A client that trusts this server's certificate and no other.</summary>
    public HttpClient TrustingClient() => new(new SocketsHttpHandler
    {
        SslOptions = { RemoteCertificateValidationCallback = (_, certificate, _, _) =>
            certificate is not null && certificate.GetRawCertData().AsSpan().SequenceEqual(Certificate.RawData) },
    });

    private async Task AcceptAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(_stop.Token); }
            catch (Exception) { return; }
            // Not awaited, so a slow handshake doesn't hold up the next accept.
            _ = AnswerAsync(client);
        }
    }

    private async Task AnswerAsync(TcpClient client)
    {
        using (client)
        {
            try
            {
                await using var tls = new SslStream(client.GetStream());
                await tls.AuthenticateAsServerAsync(Certificate);
                var head = new StringBuilder();
                var one = new byte[1];
                // One byte at a time, so reading stops exactly at the blank line ending the
                // headers, or at end of stream.
                while (!head.ToString().EndsWith("\r\n\r\n", StringComparison.Ordinal) && await tls.ReadAsync(one) == 1)
                    head.Append((char)one[0]);
                // The second token of the request line: "GET /feed.json HTTP/1.1" gives
                // "/feed.json", with any query string kept.
                var path = head.ToString().Split(' ')[1];
                var found = _files.TryGetValue(path, out var body);
                body ??= [];
                var status = found ? "200 OK" : "404 Not Found";
                await tls.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 {status}\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n"));
                await tls.WriteAsync(body);
            }
            catch (Exception)
            {
                // A client that hung up early ends only its own connection.
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        _listener.Stop();
        // Returns once the cancelled accept throws and the loop exits.
        await _loop;
    }
}
