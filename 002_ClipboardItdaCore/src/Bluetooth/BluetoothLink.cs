/*
 * Every send and receive goes through ExchangeAsync. It takes the one-slot gate, starts a budget
 * token that DisconnectAsync can cancel, and gets the open connection or builds one: it loads the
 * pairing, checks the central, connects with retries and runs the probe. It then runs the
 * exchange's own frames. Failures before the work starts keep their refusal codes, while failures
 * during it drop the connection and are mapped to interrupted, timeout or invalid-response. _lock
 * guards the shared _connection and _exchange fields, because DisconnectAsync reads and clears
 * them without holding the gate.
 */
using ClipboardItda.Core.Bridge;
using ClipboardItda.Core.Pairing;

namespace ClipboardItda.Core.Bluetooth;

/// <summary>
/// The Bluetooth route to the paired phone: connects through the central, proves the pairing
/// with the probe handshake, then keeps one <see cref="BluetoothLinkSession"/> for the life of
/// the connection and moves its frames, one exchange at a time.
/// </summary>
/// <remarks>
/// A refusal before anything of the item left this machine carries one of the codes the router
/// reads as "nothing sent" (BLUETOOTH_NOT_PAIRED, _UNAVAILABLE, _POWERED_OFF, _BUSY, _NOT_FOUND,
/// _OTHER_PHONE, _AUTHENTICATION_FAILED); once the item's first frame is written, a failure is
/// BLUETOOTH_INTERRUPTED, BLUETOOTH_TIMEOUT or BLUETOOTH_INVALID_RESPONSE, and the connection is
/// dropped, since its sequence numbers can no longer be trusted.
/// </remarks>
public sealed class BluetoothLink : IClipboardLink, IAsyncDisposable
{
    private readonly IBluetoothCentral _central;
    private readonly IPairingStore _store;
    private readonly BluetoothLinkOptions _options;
    /// <summary>
    /// Lets one check or exchange run at a time. CheckAsync tries it without waiting and reports
    /// Busy, ExchangeAsync waits for it, and End is what releases it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Guards _connection and _exchange, which DisconnectAsync reads and clears outside the gate.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Set only after a probe succeeds and reused by later exchanges. It is null before that and
    /// after a drop or disconnect.
    /// </summary>
    private Connection? _connection;
    /// <summary>
    /// The budget source of the check or exchange now running, kept so DisconnectAsync can cancel
    /// it.
    /// </summary>
    private CancellationTokenSource? _exchange;

    public BluetoothLink(IBluetoothCentral central, IPairingStore store, BluetoothLinkOptions options)
    {
        _central = central;
        _store = store;
        _options = options;
    }

    /// <summary>Where the link stands, connecting and probing when no connection is open.</summary>
    public async Task<BluetoothLinkStatus> CheckAsync(CancellationToken cancellationToken = default)
    {
        // Availability is read before the enabled check, so even a Disabled status carries the
        // central's state.
        var availability = await _central.AvailabilityAsync(cancellationToken).ConfigureAwait(false);
        if (!_options.Enabled())
            return new BluetoothLinkStatus(BluetoothLinkState.Disabled, availability);
        // A zero timeout returns false at once when another exchange holds the gate. This return
        // comes before the try, so End never releases a gate this call did not take.
        if (!await _gate.WaitAsync(0, cancellationToken).ConfigureAwait(false))
            return new BluetoothLinkStatus(BluetoothLinkState.Busy, availability);
        try
        {
            using var budget = Begin(_options.CheckBudget, cancellationToken);
            // An already open connection is returned as it is, so a check while connected sends
            // nothing over the link.
            await ConnectedAsync(budget.Token, cancellationToken).ConfigureAwait(false);
            return new BluetoothLinkStatus(BluetoothLinkState.Authenticated, availability);
        }
        catch (BridgeException refusal)
        {
            // Only BridgeException is mapped here; a cancellation by the caller propagates.
            // OTHER_PHONE is shown as AuthenticationFailed, and any unlisted code, such as
            // BLUETOOTH_TIMEOUT, becomes Failed.
            return new BluetoothLinkStatus(refusal.Code switch
            {
                "BLUETOOTH_NOT_PAIRED" => BluetoothLinkState.NotPaired,
                "BLUETOOTH_UNAVAILABLE" => BluetoothLinkState.Unavailable,
                "BLUETOOTH_POWERED_OFF" => BluetoothLinkState.PoweredOff,
                "BLUETOOTH_NOT_FOUND" => BluetoothLinkState.NotFound,
                "BLUETOOTH_AUTHENTICATION_FAILED" or "BLUETOOTH_OTHER_PHONE" => BluetoothLinkState.AuthenticationFailed,
                "BLUETOOTH_BUSY" => BluetoothLinkState.Busy,
                _ => BluetoothLinkState.Failed,
            }, availability);
        }
        finally
        {
            End();
        }
    }

    public async Task<bool> CheckDeviceAsync(CancellationToken cancellationToken = default)
        => (await CheckAsync(cancellationToken).ConfigureAwait(false)).Authenticated;

    public Task<SendDisposition> SendTextAsync(string text, CancellationToken cancellationToken = default)
    {
        // Checked before the gate is taken, so bad text is refused with its own code without
        // connecting.
        var problem = ClipboardText.Check(text);
        if (problem != ClipboardTextProblem.None)
            throw new BridgeException(ClipboardText.ErrorCode(problem)!, "The clipboard text cannot be sent.");
        return ExchangeAsync(_options.ExchangeBudget, cancellationToken, async (connection, token) =>
        {
            // A fresh id for each push; AcceptClipboardAck matches the phone's reply against this
            // id and the text.
            var messageId = Guid.NewGuid().ToString("D");
            await connection.WriteAsync(connection.Session.ClipboardPush(text, messageId), token).ConfigureAwait(false);
            var ack = connection.Session.AcceptClipboardAck(await connection.ReadAsync(token).ConfigureAwait(false), messageId, text);
            return Disposition(ack);
        });
    }

    public Task<SendDisposition> SendImageAsync(ReadOnlyMemory<byte> png, CancellationToken cancellationToken = default)
    {
        // Both checks run before the gate, so nothing is sent: an image of 524,289 bytes or more
        // is refused here.
        ClipboardImage.Validate(png.Span);
        if (png.Length > BluetoothBlob.MaximumBytes)
            throw new BridgeException("BLUETOOTH_IMAGE_TOO_LARGE", "The image is larger than Bluetooth carries.");
        return ExchangeAsync(_options.ImageBudget, cancellationToken, async (connection, token) =>
        {
            // All slice frames are written back to back, and then the single acknowledgement for
            // the whole transfer is read.
            var (transfer, frames) = connection.Session.ClipboardImagePush(png, Guid.NewGuid().ToString("D"), _options.ImageChunkBytes);
            foreach (var frame in frames)
                await connection.WriteAsync(frame, token).ConfigureAwait(false);
            return Disposition(connection.Session.AcceptClipboardImageAck(await connection.ReadAsync(token).ConfigureAwait(false), transfer));
        });
    }

    /// <summary>
    /// Pulls the phone's clip, writes it through the matching writer, and only then acknowledges
    /// it. A failed acknowledgement is reported as <c>*_ack_unknown</c>, never retried.
    /// </summary>
    public Task<ReceiveResult> ReceiveClipboardAsync(
        Func<string, CancellationToken, Task> writeText,
        Func<byte[], CancellationToken, Task> writeImage,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(writeText);
        ArgumentNullException.ThrowIfNull(writeImage);
        // The image budget covers the whole pull, since the waiting clip may turn out to be an
        // image.
        return ExchangeAsync(_options.ImageBudget, cancellationToken, async (connection, token) =>
        {
            var session = connection.Session;
            var requestId = Guid.NewGuid().ToString("D");
            await connection.WriteAsync(session.ClipboardPull(requestId), token).ConfigureAwait(false);
            BluetoothPullStep step;
            do
            {
                // Reading continues while the phone is still sending image parts; the loop ends on
                // whole text, a whole image, or empty.
                step = session.AcceptClipboardValue(await connection.ReadAsync(token).ConfigureAwait(false), requestId);
            }
            while (step.Kind == BluetoothPullKind.ImagePart);

            // Nothing was written locally, so no acknowledgement is sent.
            if (step.Kind == BluetoothPullKind.Empty)
                return ReceiveResult.NothingWaiting;

            var ackId = Guid.NewGuid().ToString("D");
            ReceiveResult pulled;
            string family;
            string ack;
            Func<string, string> acknowledged;
            if (step.Image is { } image)
            {
                // The clip is written on this computer before any acknowledgement is built. If the
                // writer throws, the phone is never told.
                await writeImage(image.Bytes, token).ConfigureAwait(false);
                pulled = new ReceiveResult("phone_image_available", image.TransferId, null, image.TotalBytes) { Image = image.Bytes };
                family = "phone_image";
                ack = session.PhoneImageAck(ackId, image);
                // The check is captured with this ack id and image, so the phone's reply is
                // matched against what was written.
                acknowledged = frame => session.AcceptPhoneImageAckResult(frame, ackId, image);
            }
            else
            {
                var text = step.Text!;
                await writeText(text.Text, token).ConfigureAwait(false);
                pulled = new ReceiveResult("phone_text_available", text.MessageId, text.Text, text.Utf8Bytes);
                family = "phone_text";
                ack = session.PhoneTextAck(ackId, text);
                acknowledged = frame => session.AcceptPhoneTextAckResult(frame, ackId, text);
            }

            try
            {
                await connection.WriteAsync(ack, token).ConfigureAwait(false);
                return pulled with
                {
                    Status = acknowledged(await connection.ReadAsync(token).ConfigureAwait(false)) switch
                    {
                        "acknowledged" => "clipboard_written",
                        "superseded" => "clipboard_written_newer_pending",
                        _ => family + "_ack_unknown",
                    },
                };
            }
            catch (Exception failure) when (failure is BluetoothFrameException or BridgeException || failure is OperationCanceledException && !cancellationToken.IsCancellationRequested)
            {
                // The clip is already written: only the phone's side is not known.
                await DropAsync(connection).ConfigureAwait(false);
                // This is returned, not thrown, so ExchangeAsync does not turn a written clip into
                // a failure. Cancellation by the caller is not caught here and propagates.
                return pulled with { Status = family + "_ack_unknown" };
            }
        });
    }

    /// <summary>
    /// Ends the exchange under way, if any, and closes the channel within the shutdown budget.
    /// Not gated, so it may run while an exchange waits. True when a connection was closed.
    /// </summary>
    public async Task<bool> DisconnectAsync(CancellationToken cancellationToken = default)
    {
        Connection? connection;
        lock (_lock)
        {
            // The connection is let go before the cancel, whose callbacks may run the exchange's
            // catch at once: that catch must already see the exchange as interrupted.
            connection = _connection;
            _connection = null;
            // With no exchange running, _exchange is null and nothing is cancelled.
            _exchange?.Cancel();
        }

        if (connection is null)
            return false;
        try
        {
            // Disposal waits at most ShutdownBudget. Only a timeout is caught, so cancellation by
            // the caller throws out of this method.
            await connection.Channel.DisposeAsync().AsTask().WaitAsync(_options.ShutdownBudget, cancellationToken).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            // The channel is abandoned; the native guard lets its late calls settle on their own.
        }

        // True even when the disposal timed out and the channel was abandoned.
        return true;
    }

    /// <summary>
    /// There is no caller token here, so only ShutdownBudget bounds the wait.
    /// </summary>
    public async ValueTask DisposeAsync() => await DisconnectAsync().ConfigureAwait(false);

    /// <summary>
    /// Any delivery value other than queued_latest_locked counts as Written.
    /// </summary>
    private static SendDisposition Disposition(BluetoothClipboardAck ack)
        => ack.Delivery == "queued_latest_locked" ? SendDisposition.DeferredLocked : SendDisposition.Written;

    /// <summary>
    /// One exchange behind the gate: connect and probe if needed (refusals keep their "nothing
    /// sent" codes), then <paramref name="work"/>, whose failures mean the item may have left.
    /// </summary>
    private async Task<T> ExchangeAsync<T>(TimeSpan limit, CancellationToken cancellationToken, Func<Connection, CancellationToken, Task<T>> work)
    {
        // Enabled is asked on every exchange, so switching the route off takes effect on the next
        // call.
        if (!_options.Enabled())
            throw new BridgeException("BLUETOOTH_UNAVAILABLE", "The Bluetooth route is off.");
        // If the caller cancels while waiting, the exception comes before the try, so End does not
        // release a gate that was never taken.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // One budget covers both connecting and the work.
            using var budget = Begin(limit, cancellationToken);
            // This call sits outside the inner try, so connect and probe refusals keep their
            // "nothing sent" codes.
            var connection = await ConnectedAsync(budget.Token, cancellationToken).ConfigureAwait(false);
            try
            {
                return await work(connection, budget.Token).ConfigureAwait(false);
            }
            catch (Exception failure) when (!cancellationToken.IsCancellationRequested
                && failure is OperationCanceledException or BluetoothFrameException or BridgeException or ArgumentException)
            {
                // A disconnect clears _connection before cancelling the budget. The read that then
                // fails with a cancellation is therefore reported as BLUETOOTH_INTERRUPTED, not
                // BLUETOOTH_TIMEOUT.
                var interrupted = _connection != connection;
                // The next exchange connects and probes afresh. Exceptions outside the filter,
                // such as InvalidOperationException, propagate unchanged and leave the connection
                // in place.
                await DropAsync(connection).ConfigureAwait(false);
                throw new BridgeException(
                    interrupted ? "BLUETOOTH_INTERRUPTED" : failure is OperationCanceledException ? "BLUETOOTH_TIMEOUT" : "BLUETOOTH_INVALID_RESPONSE",
                    "The exchange ended before the phone answered it.", failure);
            }
        }
        finally
        {
            End();
        }
    }

    private CancellationTokenSource Begin(TimeSpan limit, CancellationToken cancellationToken)
    {
        // Either the caller's cancellation or the elapsed limit ends the budget.
        var budget = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        budget.CancelAfter(limit);
        // It is recorded under the lock so that DisconnectAsync can cancel it.
        lock (_lock) _exchange = budget;
        return budget;
    }

    private void End()
    {
        // The record is cleared before the gate is released, so the next exchange's Begin replaces
        // a field that is already empty.
        lock (_lock) _exchange = null;
        _gate.Release();
    }

    private async Task DropAsync(Connection connection)
    {
        lock (_lock)
        {
            // Only a connection that is still current is cleared, so dropping a stale one never
            // discards a newer one.
            if (_connection == connection)
                _connection = null;
        }

        // Disposal errors and timeouts are ignored; only ShutdownBudget bounds the wait.
        try { await connection.Channel.DisposeAsync().AsTask().WaitAsync(_options.ShutdownBudget).ConfigureAwait(false); }
        catch (Exception) { }
    }

    /// <summary>
    /// The open connection, or a new one through the central and the probe. Running out of the
    /// budget, or a disconnect, before the probe is done is BLUETOOTH_NOT_FOUND; only the caller's
    /// own cancellation stays a cancellation.
    /// </summary>
    private async Task<Connection> ConnectedAsync(CancellationToken budget, CancellationToken caller)
    {
        try
        {
            // For example, if CheckBudget elapses while connecting and the caller has not
            // cancelled, the cancellation is reported as BLUETOOTH_NOT_FOUND.
            return await ConnectedAsync(budget).ConfigureAwait(false);
        }
        catch (OperationCanceledException silent) when (!caller.IsCancellationRequested)
        {
            throw new BridgeException("BLUETOOTH_NOT_FOUND", "The phone was not reached in time.", silent);
        }
        catch (BridgeException) when (caller.IsCancellationRequested)
        {
            // A refusal raised after the caller cancelled becomes a cancellation carrying the
            // caller's token, so it is not reported as a refusal.
            throw new OperationCanceledException(caller);
        }
    }

    private async Task<Connection> ConnectedAsync(CancellationToken cancellationToken)
    {
        lock (_lock)
        {
            // An open connection is returned without checking the pairing or availability again.
            if (_connection is not null)
                return _connection;
        }

        // The pairing is read from the store each time a new connection is built, so a re-pairing
        // applies to the next connection.
        var pairing = _store.LoadPairing() ?? throw new BridgeException("BLUETOOTH_NOT_PAIRED", "This machine is not paired with a phone.");
        var availability = await _central.AvailabilityAsync(cancellationToken).ConfigureAwait(false);
        if (availability != BleCentralAvailability.Supported)
        {
            throw availability == BleCentralAvailability.PoweredOff
                ? new BridgeException("BLUETOOTH_POWERED_OFF", "Bluetooth is off on this computer.")
                : new BridgeException("BLUETOOTH_UNAVAILABLE", "This computer cannot use Bluetooth LE now.");
        }

        var channel = await ConnectChannelAsync(cancellationToken).ConfigureAwait(false);
        var connection = new Connection(channel, _options);
        try
        {
            // If the probe fails, the channel is disposed and the connection is never stored.
            await connection.ProbeAsync(pairing, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception)
        {
            await DropAsync(connection).ConfigureAwait(false);
            throw;
        }

        // Only probed connections are stored, so reading Session on a stored connection never
        // throws.
        lock (_lock) _connection = connection;
        return connection;
    }

    private async Task<IBluetoothGattChannel> ConnectChannelAsync(CancellationToken cancellationToken)
    {
        using var budget = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // This budget bounds all attempts together, and each ConnectAsync also gets ConnectBudget
        // as its own limit.
        budget.CancelAfter(_options.ConnectBudget);
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                // For example, with ConnectAttempts at 3, the first and second NOT_FOUND failures
                // each wait ReconnectDelay and the third throws. Other exceptions propagate at
                // once.
                return await _central.ConnectAsync(_options.ConnectBudget, budget.Token).ConfigureAwait(false);
            }
            catch (Exception failure) when (!cancellationToken.IsCancellationRequested && (failure is OperationCanceledException || failure is BridgeException { Code: "BLUETOOTH_NOT_FOUND" }))
            {
                // If the shared budget has run out, the loop stops at once, whatever the attempt
                // count.
                if (attempt >= _options.ConnectAttempts || budget.IsCancellationRequested)
                    throw new BridgeException("BLUETOOTH_NOT_FOUND", "The phone could not be reached over Bluetooth.", failure);
            }

            // The pause honours the shared budget; running out during it is also reported as
            // BLUETOOTH_NOT_FOUND.
            try { await Task.Delay(_options.ReconnectDelay, budget.Token).ConfigureAwait(false); }
            catch (OperationCanceledException failure) when (!cancellationToken.IsCancellationRequested)
            {
                throw new BridgeException("BLUETOOTH_NOT_FOUND", "The phone could not be reached over Bluetooth.", failure);
            }
        }
    }

    /// <summary>One channel, its frame accumulator and, after the probe, its session.</summary>
    private sealed class Connection(IBluetoothGattChannel channel, BluetoothLinkOptions options)
    {
        /// <summary>
        /// The accumulator lives as long as the connection, so bytes that belong to a later frame
        /// wait for the next ReadAsync.
        /// </summary>
        private readonly BluetoothFrameAccumulator _incoming = new();
        private BluetoothLinkSession? _session;

        public IBluetoothGattChannel Channel { get; } = channel;

        public BluetoothLinkSession Session => _session ?? throw new InvalidOperationException("The probe has not run.");

        /// <summary>The probe; every refusal here is one of the "nothing sent" codes.</summary>
        public async Task ProbeAsync(PairedDevice pairing, CancellationToken cancellationToken)
        {
            try
            {
                await WriteAsync(BluetoothHandshake.StartRequest(), cancellationToken).ConfigureAwait(false);
                // During the probe the number of empty reads is limited, so a phone that stays
                // silent ends the connect early.
                var challenge = BluetoothHandshake.ParseChallenge(await ReadAsync(cancellationToken, options.MaxEmptyReads).ConfigureAwait(false));
                var nonce = BluetoothHandshake.RandomNonce();
                string hello;
                try
                {
                    // A frame error while building the hello becomes BLUETOOTH_OTHER_PHONE. The
                    // later catch excludes that code, so it reaches the caller unchanged.
                    hello = BluetoothHandshake.ClientHello(challenge, pairing.PhoneDeviceId, pairing.ClientDeviceId, nonce, pairing.Token);
                }
                catch (BluetoothFrameException other)
                {
                    throw new BridgeException("BLUETOOTH_OTHER_PHONE", "Another phone answered over Bluetooth.", other);
                }

                await WriteAsync(hello, cancellationToken).ConfigureAwait(false);
                // The ready frame is checked against the same challenge, client id, nonce and
                // token that built the hello.
                BluetoothHandshake.ValidateReady(await ReadAsync(cancellationToken, options.MaxEmptyReads).ConfigureAwait(false),
                    challenge, pairing.ClientDeviceId, nonce, pairing.Token);
                _session = new BluetoothLinkSession(pairing.Token, challenge, pairing.ClientDeviceId, nonce);
            }
            catch (Exception failure) when (failure is BluetoothAuthenticationException or BluetoothFrameException or ArgumentException)
            {
                // Cancellations are not caught here; they propagate to the outer ConnectedAsync,
                // which maps them.
                throw new BridgeException("BLUETOOTH_AUTHENTICATION_FAILED", "The phone did not prove this pairing.", failure);
            }
            catch (BridgeException lost) when (lost.Code is not ("BLUETOOTH_NOT_FOUND" or "BLUETOOTH_OTHER_PHONE"))
            {
                // Any other channel refusal during the probe becomes BLUETOOTH_NOT_FOUND.
                throw new BridgeException("BLUETOOTH_NOT_FOUND", "The phone did not take the probe.", lost);
            }
        }

        public async Task WriteAsync(string json, CancellationToken cancellationToken)
        {
            // The frame is encoded, split to the channel's write size, and each piece is written
            // in order, waiting for each one to finish.
            foreach (var piece in BluetoothFraming.Split(BluetoothFraming.Encode(json), Channel.MaxWriteBytes))
                await Channel.WriteAsync(piece, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// The next whole frame. An empty read means the phone has queued nothing yet; during the
        /// probe <paramref name="maxEmptyReads"/> of them in a row declare the phone missing.
        /// </summary>
        public async Task<string> ReadAsync(CancellationToken cancellationToken, int maxEmptyReads = int.MaxValue)
        {
            for (var empty = 0; ;)
            {
                // A frame already completed by an earlier read is returned before the channel is
                // read again.
                if (_incoming.TryTake() is { } frame)
                    return frame;
                var piece = await Channel.ReadAsync(cancellationToken).ConfigureAwait(false);
                if (piece.Length > 0)
                {
                    _incoming.Append(piece);
                    // Data resets the count, so only empty reads in a row count toward the limit.
                    empty = 0;
                    continue;
                }

                // For example, with maxEmptyReads at 5, the fifth empty read in a row throws.
                // Outside the probe the default means only the budget ends the wait.
                if (++empty >= maxEmptyReads)
                    throw new BridgeException("BLUETOOTH_NOT_FOUND", "The phone stayed silent.");
                // The pause honours the token, so a cancelled budget ends the wait right away.
                await Task.Delay(options.EmptyReadDelay, cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
