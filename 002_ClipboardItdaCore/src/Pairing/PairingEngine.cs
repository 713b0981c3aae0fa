/*
 * Drives the desktop side of pairing as a state machine kept in the pairing store. JoinAsync
 * checks the typed number against the phone's info reply and saves a new attempt. ApproveAsync,
 * StatusAsync and CompleteAsync each load that attempt, exchange one request with the phone and
 * save progress back. Each binding a reply carries is recomputed through VerifyBinding before
 * anything is stored. An attempt is only updated or removed while its AttemptId is still the
 * stored one, checked under a per-instance lock. Calls must go join, then approve or status, then
 * complete; complete saves the pairing before the final acknowledgement and can be called again to
 * resend it.
 */
using System.Text.Json.Nodes;
using ClipboardItda.Core.Transport;
using ClipboardItda.Core.Wire;

namespace ClipboardItda.Core.Pairing;

/// <summary>
/// The desktop half of pairing: info, join, approval, status and credential handoff.
/// The credential acknowledgement is the last step.
/// </summary>
public sealed class PairingEngine
{
    /// <summary>
    /// Every exchange in this class uses this single protocol-wide timeout, passed to the transport
    /// on each call.
    /// </summary>
    private static readonly TimeSpan StepTimeout = ProtocolContract.ExchangeTimeout;

    private readonly ITransport _transport;
    private readonly IPairingStore _store;
    private readonly ClientIdentity _client;
    private readonly TimeProvider _time;
    /// <summary>
    /// Serializes the stored-attempt id check with the save or delete that follows it, so two calls
    /// on this instance cannot interleave between IsStillCurrent and the write.
    /// </summary>
    private readonly object _commit = new();

    public PairingEngine(ITransport transport, IPairingStore store, ClientIdentity client, TimeProvider? time = null)
    {
        _transport = transport;
        _store = store;
        _client = client;
        // The clock is only read to stamp PairedAtMs, so a supplied TimeProvider makes that value
        // predictable.
        _time = time ?? TimeProvider.System;
    }

    /// <summary>Bind to a verified endpoint, verify its transcript and start pairing.</summary>
    /// <remarks>
    /// An unfinished attempt for a different number, or one whose credentials were
    /// saved but not confirmed, is refused unless the caller says
    /// <paramref name="replaceExisting"/>.
    /// </remarks>
    public async Task<PairingBinding> JoinAsync(string connectionNumber, TransportEndpoint endpoint, bool replaceExisting = false, CancellationToken cancellationToken = default)
    {
        // Separators are dropped first, so "1234 5678" becomes "12345678" and passes, while
        // "1234-567" keeps seven digits and is refused.
        var number = ConnectionDigits(connectionNumber);
        if (number.Length != 8)
        {
            throw new PairingProtocolException("PAIRING_INVALID_NUMBER", "The connection number must be eight digits.");
        }

        // A leftover attempt for the same number that has not reached credentials_stored is let
        // through and overwritten by the new attempt saved below; replaceExisting skips both
        // checks, including the one guarding stored but unacknowledged credentials.
        var unfinished = _store.LoadAttempt();
        if (unfinished is not null && !replaceExisting)
        {
            if (unfinished.Stage == "credentials_stored")
            {
                throw new PairingProtocolException(
                    "PAIRING_COMMIT_UNCONFIRMED",
                    "A previous pairing was saved but not confirmed. Resume it instead.");
            }
            if (unfinished.ConnectionNumber != number)
            {
                throw new PairingProtocolException("WIFI_PAIRING_BUSY", "Another pairing attempt is already in progress.");
            }
        }

        // The info request gets a fresh operation id that is not kept anywhere, since no attempt
        // exists yet.
        var info = PairingMessages.NewOperationId();
        var information = await ExchangeAsync(endpoint, PairingMessages.Info(info), info, cancellationToken);
        if (!information.IsOk)
        {
            throw information.AsFailure();
        }
        // The number the phone reports must equal the typed digits; on a mismatch nothing is
        // saved.
        if (!PairingTranscript.ConstantEquals(information.String("connection_number"), number))
        {
            throw new PairingProtocolException("WIFI_NUMBER_MISMATCH", "The number does not match the one on the phone.");
        }

        // The attempt captures the endpoint, the phone identity from the info reply, a new client
        // nonce and a fresh set of operation ids; every later step builds its requests from these
        // saved fields.
        var attempt = new PairingAttempt(
            AttemptId: Guid.NewGuid().ToString("D"),
            Host: endpoint.Host,
            Port: endpoint.Port,
            Fingerprint: endpoint.Fingerprint,
            Identity: information.RequireIdentity(),
            ConnectionNumber: number,
            ClientNonce: PairingMessages.NewNonce(),
            ClientDeviceId: _client.DeviceId,
            ClientName: _client.DeviceName,
            Operations: PairingOperations.Create(),
            Stage: "joining");
        // Saved before the join exchange, so an interrupted join can be continued by
        // ResumeJoinAsync with the same nonce and join operation id.
        _store.SaveAttempt(attempt);
        return await SendJoinAsync(attempt, cancellationToken);
    }

    /// <summary>The typed connection number as JoinAsync keeps it.</summary>
    public static string ConnectionDigits(string? connectionNumber) =>
        new((connectionNumber ?? string.Empty).Where(char.IsAsciiDigit).ToArray());

    /// <summary>Continue an attempt that stopped before it had an answer.</summary>
    public async Task<PairingBinding> ResumeJoinAsync(CancellationToken cancellationToken = default) =>
        await SendJoinAsync(RequireAttempt(), cancellationToken);

    /// <summary>
    /// Shared by JoinAsync and ResumeJoinAsync; the join operation id comes from the attempt, so a
    /// resend reuses it, and the stored stage is kept unchanged.
    /// </summary>
    private async Task<PairingBinding> SendJoinAsync(PairingAttempt attempt, CancellationToken cancellationToken)
    {
        var request = PairingMessages.Join(
            attempt.Operations.Join, attempt.Identity, attempt.ConnectionNumber, attempt.ClientNonce, attempt.ClientDeviceId, attempt.ClientName);
        var reply = await ExchangeAsync(attempt.Endpoint, request, attempt.Operations.Join, cancellationToken);
        if (!reply.IsOk)
        {
            throw reply.AsFailure();
        }
        return StoreBinding(attempt, reply, attempt.Stage);
    }

    public async Task<PairingBinding> ApproveAsync(CancellationToken cancellationToken = default)
    {
        // A BindingId is only written by StoreBinding, so a join must have succeeded before this
        // step.
        var attempt = RequireBoundAttempt();
        var request = PairingMessages.Bound(
            PairingKind.Approve, attempt.Operations.Approve, attempt.Identity, attempt.BindingId!, attempt.ClientNonce);
        var reply = await ExchangeAsync(attempt.Endpoint, request, attempt.Operations.Approve, cancellationToken);
        // A pending answer is accepted alongside ok, since the phone may not have approved yet;
        // either way the attempt is saved at the approved stage.
        if (reply.Status is not ("ok" or "pairing_pending"))
        {
            throw reply.AsFailure();
        }
        return StoreBinding(attempt, reply, "approved");
    }

    /// <summary>One status round trip; a rate-limited answer is reported as an error.</summary>
    public async Task<PairingBinding> StatusAsync(CancellationToken cancellationToken = default)
    {
        var attempt = RequireBoundAttempt();
        // Unlike the other steps, each status poll uses a new operation id instead of one saved in
        // the attempt.
        var operation = PairingMessages.NewOperationId();
        var request = PairingMessages.Bound(
            PairingKind.Status, operation, attempt.Identity, attempt.BindingId!, attempt.ClientNonce);
        var reply = await ExchangeAsync(attempt.Endpoint, request, operation, cancellationToken);
        // Checked before IsOk so the caller gets this distinct code instead of the generic failure
        // from AsFailure.
        if (reply.Status == "rate_limited")
        {
            throw new PairingProtocolException("PAIRING_STATUS_RATE_LIMITED", "The phone is answering status less often than it was asked.");
        }
        if (!reply.IsOk)
        {
            throw reply.AsFailure();
        }
        return StoreBinding(attempt, reply, attempt.Stage);
    }

    /// <summary>
    /// Request credentials, save them, and acknowledge. If credentials were already
    /// stored, the saved pairing is acknowledged again instead.
    /// </summary>
    public async Task<PairedDevice> CompleteAsync(CancellationToken cancellationToken = default)
    {
        var attempt = RequireBoundAttempt();
        // Credentials were saved by an earlier call whose acknowledgement did not finish, so only
        // the acknowledgement is resent, using the saved token.
        if (attempt.Stage == "credentials_stored")
        {
            return await ConfirmStoredAsync(attempt, cancellationToken);
        }

        var request = PairingMessages.Bound(
            PairingKind.Credentials, attempt.Operations.Credentials, attempt.Identity, attempt.BindingId!, attempt.ClientNonce);
        var reply = await ExchangeAsync(attempt.Endpoint, request, attempt.Operations.Credentials, cancellationToken);
        if (!reply.IsOk)
        {
            throw reply.AsFailure();
        }

        var binding = VerifyBinding(attempt, reply);
        // Credentials are only accepted once both approval flags in the verified binding are set.
        if (!binding.PhoneApproved || !binding.ClientApproved)
        {
            throw new PairingProtocolException("PAIRING_PENDING", "Both devices must approve before credentials are issued.");
        }
        var grant = reply.RequireGrant();

        // Connection and identity values come from the saved attempt; only the phone id and name
        // come from the verified binding, and the token and grant fields from the reply.
        var device = new PairedDevice(
            PhoneDeviceId: binding.PhoneDeviceId,
            PhoneName: binding.PhoneName,
            ClientDeviceId: attempt.ClientDeviceId,
            ClientName: attempt.ClientName,
            Host: attempt.Host,
            Port: attempt.Port,
            Fingerprint: attempt.Fingerprint,
            Token: grant.Token,
            SessionId: attempt.Identity.SessionId,
            RequestId: attempt.Identity.RequestId,
            PairingGeneration: attempt.Identity.Generation,
            BindingId: attempt.BindingId!,
            GrantId: grant.GrantId,
            CredentialGeneration: grant.CredentialGeneration,
            PairedAtMs: _time.GetUtcNow().ToUnixTimeMilliseconds());
        // If the attempt was replaced or deleted while the request was in flight, nothing is
        // saved. The pairing is written before the attempt is marked credentials_stored, so a
        // failure between the two leaves the old stage and the next CompleteAsync asks for
        // credentials again.
        lock (_commit)
        {
            if (!IsStillCurrent(attempt))
            {
                throw new PairingProtocolException("WIFI_PAIRING_NOT_STARTED", "The pairing attempt was cancelled while credentials were being collected.");
            }
            _store.SavePairing(device);
            _store.SaveAttempt(attempt with { Stage = "credentials_stored", GrantId = grant.GrantId, CredentialGeneration = grant.CredentialGeneration });
        }

        // The acknowledgement runs outside the lock; if it fails, the attempt stays at
        // credentials_stored and a later CompleteAsync resends it.
        return await AcknowledgeAsync(attempt, device, grant, cancellationToken);
    }

    private async Task<PairedDevice> ConfirmStoredAsync(PairingAttempt attempt, CancellationToken cancellationToken)
    {
        // A credentials_stored attempt with no saved pairing is reported with the same code
        // JoinAsync uses for an unconfirmed commit.
        var saved = _store.LoadPairing()
            ?? throw new PairingProtocolException("PAIRING_COMMIT_UNCONFIRMED", "The attempt says credentials were stored but none were found.");
        var grant = new PairingGrant(saved.GrantId, saved.CredentialGeneration, saved.Token);
        return await AcknowledgeAsync(attempt, saved, grant, cancellationToken);
    }

    private async Task<PairedDevice> AcknowledgeAsync(PairingAttempt attempt, PairedDevice device, PairingGrant grant, CancellationToken cancellationToken)
    {
        var request = PairingMessages.PersistAck(
            attempt.Operations.PersistAck, attempt.Identity, attempt.BindingId!, attempt.ClientNonce,
            grant.GrantId, grant.CredentialGeneration, grant.Token);
        var reply = await ExchangeAsync(attempt.Endpoint, request, attempt.Operations.PersistAck, cancellationToken);
        if (!reply.IsOk)
        {
            throw reply.AsFailure();
        }
        // Only a successful acknowledgement clears the attempt, and only while it is still the
        // stored one, so a newer attempt started meanwhile is kept.
        lock (_commit)
        {
            if (IsStillCurrent(attempt))
            {
                _store.DeleteAttempt();
            }
        }
        return device;
    }

    private PairingBinding VerifyBinding(PairingAttempt attempt, PairingReply reply)
    {
        var binding = reply.RequireBinding();
        // Recomputes the binding id from the saved session, request, generation, both nonces and
        // certificate fingerprint, plus both device ids and names, then compares it with the id
        // the phone sent.
        var expected = PairingTranscript.Binding(
            attempt.Identity.SessionId, attempt.Identity.RequestId, attempt.Identity.Generation, attempt.Identity.PhoneNonce,
            attempt.ClientNonce, attempt.Fingerprint,
            binding.PhoneDeviceId, binding.PhoneName, attempt.ClientDeviceId, attempt.ClientName);
        if (!PairingTranscript.ConstantEquals(expected, binding.BindingId))
        {
            throw new PairingProtocolException("WIFI_PAIRING_BINDING_MISMATCH", "The binding the phone reported does not match the one this device computed.");
        }
        // A phone that reports the desktop's own device id is refused even when the binding id
        // matches.
        if (binding.PhoneDeviceId == attempt.ClientDeviceId)
        {
            throw new PairingProtocolException("WIFI_PAIRING_INVALID_RESPONSE", "The phone reported this device's own id.");
        }
        return binding;
    }

    /// <summary>
    /// Verification runs before the lock and throws on a mismatch, so an unverified binding is
    /// never stored; for a stale attempt the verified binding is still returned but the store is
    /// left untouched.
    /// </summary>
    private PairingBinding StoreBinding(PairingAttempt attempt, PairingReply reply, string stage)
    {
        var binding = VerifyBinding(attempt, reply);
        lock (_commit)
        {
            if (IsStillCurrent(attempt))
            {
                _store.SaveAttempt(attempt with
                {
                    Stage = stage,
                    BindingId = binding.BindingId,
                    Comparison = binding.Comparison,
                    PhoneDeviceId = binding.PhoneDeviceId,
                    PhoneName = binding.PhoneName,
                });
            }
        }
        return binding;
    }

    /// <summary>
    /// Ordinal comparison against the attempt in the store; false when nothing is stored.
    /// </summary>
    private bool IsStillCurrent(PairingAttempt attempt) =>
        _store.LoadAttempt() is { } stored && string.Equals(stored.AttemptId, attempt.AttemptId, StringComparison.Ordinal);

    private PairingAttempt RequireAttempt() =>
        _store.LoadAttempt() ?? throw new PairingProtocolException("WIFI_PAIRING_NOT_STARTED", "There is no pairing attempt to continue.");

    private PairingAttempt RequireBoundAttempt()
    {
        var attempt = RequireAttempt();
        return attempt.BindingId is null ? throw new PairingProtocolException("WIFI_PAIRING_NOT_STARTED", "The pairing attempt has not been joined yet.") : attempt;
    }

    /// <summary>
    /// Every step goes through here, so each uses StepTimeout and hands the body and expected
    /// operation id to PairingReply.Parse.
    /// </summary>
    private async Task<PairingReply> ExchangeAsync(TransportEndpoint endpoint, JsonObject request, string? operationId, CancellationToken cancellationToken)
    {
        var body = await _transport.ExchangeAsync(endpoint, request, StepTimeout, cancellationToken);
        return PairingReply.Parse(body, operationId);
    }
}
