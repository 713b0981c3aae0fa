/*
 * Immutable record of a transfer's kind, pairing and three epoch counters.
 */
using ClipboardItda.Core.Model;

namespace ClipboardItda.App.Services;

public sealed record TransferTicket(
    TransferKind Kind,
    PairingStamp Pairing,
    long PairingEpoch,
    long DirectionEpoch,
    long RouteEpoch);
