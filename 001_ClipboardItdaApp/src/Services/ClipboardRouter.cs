using ClipboardItda.Core.Bluetooth;
using ClipboardItda.Core.Bridge;
using ClipboardItda.Core.Transport;
using ClipboardItda.Platform.System;

namespace ClipboardItda.App.Services;

/// <summary>
/// The one choice every transport caller consults: which route carries the next clipboard operation.
/// </summary>
/// <remarks>
/// <para>
/// It keeps no route state of its own: the answer comes from the route selector and is read on every
/// call, so switching routes applies to the next operation without restarting anything. The Bluetooth
/// side is reached only when the choice is <see cref="ClipboardTransport.Bluetooth"/>.
/// </para>
/// <para>
/// <b>No silent failover.</b> A send or a receive runs on exactly one route, chosen before it starts,
/// and its result is that route's result: a failure is reported, not retried on the other route. A
/// failed send may still have been received, so quietly replaying it elsewhere could deliver one
/// clipboard item twice.
/// </para>
/// <para>
/// <b>One exchange at a time.</b> The router serializes every call behind one gate, so concurrent
/// callers never interleave their exchanges.
/// </para>
/// </remarks>
public sealed class ClipboardRouter : IAsyncDisposable
{
    /// <summary>
    /// The bridge reasons that say the Bluetooth route <em>could not have sent this</em>, as opposed to
    /// "tried and failed." Everything outside this set is an uncertain end of exchange.
    /// </summary>
    private static readonly HashSet<string> NothingLeftThisMachine = new(StringComparer.Ordinal)
    {
        "BLUETOOTH_NOT_PAIRED",
        "BLUETOOTH_UNAVAILABLE",
        "BLUETOOTH_POWERED_OFF",
        "BLUETOOTH_BUSY",
        "BLUETOOTH_NOT_FOUND",
        "BLUETOOTH_OTHER_PHONE",
        "BLUETOOTH_AUTHENTICATION_FAILED",
    };

    /// <summary>
    /// The router only reads the LAN link and never disposes it; its owner must keep it alive at
    /// least as long as the router.
    /// </summary>
    private readonly ILanClipboardLink _lan;
    /// <summary>
    /// The router owns this link: DisposeAsync disposes it, and InterruptBluetoothAsync may
    /// disconnect it outside the gate.
    /// </summary>
    private readonly IBluetoothClipboardLink _bluetooth;
    /// <summary>
    /// Read on every gated call rather than cached, so a route switch applies to the next
    /// operation. A throwing selector falls back to LAN.
    /// </summary>
    private readonly Func<ClipboardTransport> _chosen;
    /// <summary>
    /// 0 while live and 1 once disposed. It is set with Interlocked so only the first DisposeAsync
    /// cancels and disposes.
    /// </summary>
    private int _disposed;
    /// <summary>
    /// A single slot, so at most one exchange runs across all public methods except
    /// InterruptBluetoothAsync.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Cancelled by DisposeAsync and linked into every gated call, so disposal ends waiters and
    /// exchanges under way.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();

    /// <summary>Builds the router over one LAN link, one Bluetooth bridge, and the live route selector.</summary>
    /// <param name="lan">The wire-protocol transport.</param>
    /// <param name="bluetooth">The Bluetooth bridge.</param>
    /// <param name="chosen">
    /// Which route a call should use at the moment it runs. If it throws, the answer is
    /// <see cref="ClipboardTransport.Lan"/>.
    /// </param>
    public ClipboardRouter(ILanClipboardLink lan, IBluetoothClipboardLink bluetooth, Func<ClipboardTransport> chosen)
    {
        _lan = lan ?? throw new ArgumentNullException(nameof(lan));
        _bluetooth = bluetooth ?? throw new ArgumentNullException(nameof(bluetooth));
        _chosen = chosen ?? throw new ArgumentNullException(nameof(chosen));
    }

    /// <summary>The route a call starting right now would use.</summary>
    /// <remarks>
    /// <see cref="InTurnAsync{T}"/> reads the selection again inside its gate, so an operation that
    /// started after a switch takes the new route.
    /// </remarks>
    public ClipboardTransport Transport => Chosen();

    /// <summary>Checks whichever route is selected.</summary>
    public Task<LinkCheck> CheckAsync(CancellationToken cancellationToken = default)
        => InTurnAsync(async (transport, token) =>
        {
            // The Bluetooth check may report LAN as the effective transport. Any status other than
            // Authenticated is shown as LAN, with the Bluetooth state and availability attached.
            if (transport == ClipboardTransport.Bluetooth)
            {
                BluetoothLinkStatus status = await _bluetooth.CheckAsync(token).ConfigureAwait(false);
                return new LinkCheck(status.Authenticated
                        ? ClipboardTransport.Bluetooth
                        : ClipboardTransport.Lan,
                    status.Authenticated, status.State, status.Availability);
            }

            // A LAN check is the bridge's device check: whether the paired phone answers.
            bool reachable = await _lan.CheckDeviceAsync(token).ConfigureAwait(false);
            return new LinkCheck(ClipboardTransport.Lan, reachable);
        }, cancellationToken);

    /// <summary>Sends a text item over the selected route.</summary>
    /// <exception cref="OperationCanceledException">The router is shutting down.</exception>
    /// <exception cref="BridgeException">The route refused the exchange.</exception>
    /// <exception cref="TransportFailure">The Bluetooth route refused before anything was sent.</exception>
    public Task<SendDisposition> SendTextAsync(string text, CancellationToken cancellationToken = default)
        => InTurnAsync(
            (transport, token) => ClassifiedAsync(transport, () => Link(transport).SendTextAsync(text, token)),
            cancellationToken);

    /// <summary>Sends a PNG image over the selected route, classified as the text send is.</summary>
    /// <exception cref="BridgeException">The route refused the exchange.</exception>
    /// <exception cref="TransportFailure">The Bluetooth route refused before anything was sent.</exception>
    public Task<SendDisposition> SendImageAsync(ReadOnlyMemory<byte> png, CancellationToken cancellationToken = default)
        => InTurnAsync(
            (transport, token) => ClassifiedAsync(transport, () => Link(transport).SendImageAsync(png, token)),
            cancellationToken);

    /// <summary>Reads the phone's current clipboard over the selected route.</summary>
    public Task<ReceiveResult> ReceiveAsync(
        Func<string, CancellationToken, Task> writeText,
        Func<byte[], CancellationToken, Task> writeImage,
        CancellationToken cancellationToken = default)
        => InTurnAsync(
            (transport, token) => Link(transport).ReceiveClipboardAsync(writeText, writeImage, token),
            cancellationToken);

    /// <summary>
    /// Shares this computer's BLE-central availability with the phone over the LAN link, whichever
    /// route is selected.
    /// </summary>
    public Task<CapabilityOutcome> ReportCapabilitiesAsync(
        BleCentralAvailability bleCentral,
        CancellationToken cancellationToken = default)
        => InTurnAsync(
            (_, token) => _lan.ShareCapabilitiesAsync(bleCentral, token),
            cancellationToken);

    /// <summary>
    /// Asks the phone which plan it is running on the LAN. Returns
    /// <see cref="PhonePlanAnswer.Unreachable"/> when LAN is not the selected route or the LAN route
    /// refused the request. The plan is advisory, so unreachable is a real, safe answer.
    /// </summary>
    public Task<PhonePlanAnswer> AskPlanAsync(CancellationToken cancellationToken = default)
        => InTurnAsync<PhonePlanAnswer>(async (transport, token) =>
        {
            // The plan is asked only over the LAN route.
            if (transport != ClipboardTransport.Lan)
            {
                // Refused without touching either link, so a non-LAN route never sends LAN
                // traffic.
                return PhonePlanAnswer.Unreachable;
            }

            try
            {
                // Only BridgeException and TransportFailure become Unreachable. Cancellation and
                // other exceptions still reach the caller.
                return await _lan.AskPlanAsync(token).ConfigureAwait(false);
            }
            // A named transport failure is still only advisory.
            catch (Exception exception) when (exception is BridgeException or TransportFailure)
            {
                return PhonePlanAnswer.Unreachable;
            }
        }, cancellationToken);

    /// <summary>
    /// Asks whether the phone answering at <paramref name="host"/> is the paired phone. Resolves false
    /// unless LAN is the active route, or when the LAN route refused the request.
    /// </summary>
    public Task<bool> IsPhoneAtAsync(string host, CancellationToken cancellationToken = default)
        => InTurnAsync<bool>(async (transport, token) =>
        {
            if (transport != ClipboardTransport.Lan)
            {
                return false;
            }

            try
            {
                // As with AskPlanAsync, cancellation is not swallowed and still propagates as an
                // exception.
                return await _lan.IsPairedPhoneAtAsync(host, token).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is BridgeException or TransportFailure)
            {
                return false;
            }
        }, cancellationToken);

    /// <summary>
    /// Disconnects the Bluetooth link, best effort. No error is reported over a link that is being
    /// left.
    /// </summary>
    /// <remarks>
    /// Deliberately <b>not</b> gated, so the link can be closed even while an exchange is under way.
    /// </remarks>
    public async Task InterruptBluetoothAsync()
    {
        try
        {
            // CancellationToken.None is used so that a caller's cancellation cannot stop the
            // disconnect. Every exception is swallowed, so this call never fails.
            await _bluetooth.DisconnectAsync(CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // Already gone, or never opened. Either way there is nothing to report.
        }
    }

    /// <summary>
    /// Refuses new exchanges, cancels those under way, and disposes the Bluetooth link.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        // A second or concurrent dispose returns at once and never cancels or disposes twice.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        // Cancelling first releases any caller waiting on the gate and signals work under way
        // before the link it uses is disposed. The gate itself is never disposed.
        await _lifetime.CancelAsync().ConfigureAwait(false);

        // Only the Bluetooth link is disposed here; the LAN link is not this router's to dispose.
        await _bluetooth.DisposeAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Any value other than Bluetooth selects LAN.
    /// </summary>
    private IClipboardLink Link(ClipboardTransport transport)
        => transport == ClipboardTransport.Bluetooth ? _bluetooth : _lan;

    private ClipboardTransport Chosen()
    {
        // The selector could throw; treat that as LAN, so a router can never be wedged onto the
        // other transport by accident.
        try
        {
            return _chosen();
        }
        catch (Exception)
        {
            return ClipboardTransport.Lan;
        }
    }

    /// <summary>
    /// Only Bluetooth BridgeExceptions whose code is in NothingLeftThisMachine are rewrapped as a
    /// "not_sent" TransportFailure. LAN failures and all other codes pass through unchanged as
    /// uncertain.
    /// </summary>
    private static async Task<T> ClassifiedAsync<T>(ClipboardTransport transport, Func<Task<T>> send)
    {
        try
        {
            return await send().ConfigureAwait(false);
        }
        // On the Bluetooth route these reasons mean nothing was sent.
        catch (BridgeException bridge) when (transport == ClipboardTransport.Bluetooth && NothingLeftThisMachine.Contains(bridge.Code))
        {
            throw new TransportFailure(bridge.Code, "preflight", "not_sent", bridge.Message, bridge);
        }
    }

    /// <summary>
    /// Every public method's one door. Behind it, only one exchange is ever under way no matter which
    /// callers arrive concurrently.
    /// </summary>
    /// <remarks>
    /// A call made after disposal is refused before it waits for the gate.
    /// </remarks>
    private async Task<T> InTurnAsync<T>(
        Func<ClipboardTransport, CancellationToken, Task<T>> work,
        CancellationToken cancellationToken)
    {
        // A best-effort early refusal. A call that passes this check during disposal is still
        // stopped by the linked lifetime token.
        if (Volatile.Read(ref _disposed) != 0)
        {
            throw new OperationCanceledException("The router is shutting down.");
        }

        using var scope = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _lifetime.Token);
        // If cancelled while waiting, the gate was never taken, so control does not reach the
        // finally that releases it.
        await _gate.WaitAsync(scope.Token).ConfigureAwait(false);
        try
        {
            // Catches cancellation or disposal that happened between acquiring the gate and
            // starting the work.
            scope.Token.ThrowIfCancellationRequested();
            // The route is read inside the gate, so it reflects any switch made while this call
            // was queued.
            T value = await work(Chosen(), scope.Token).ConfigureAwait(false);
            // A result that arrives after cancellation is discarded. For a send, the item may
            // still have been delivered.
            scope.Token.ThrowIfCancellationRequested();
            return value;
        }
        finally
        {
            _gate.Release();
        }
    }
}
