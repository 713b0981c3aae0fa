using ClipboardItda.Core.Bluetooth;
using ClipboardItda.Core.Bridge;
using ClipboardItda.Platform.System;

namespace ClipboardItda.App.Services;

/// <summary>
/// What a recheck observed about one route.
/// Equatable so that two checks that reached the same verdict compare as the same.
/// Immutable.
/// </summary>
public sealed record LinkCheck(
    ClipboardTransport Transport,
    bool Reachable,
    BluetoothLinkState? Bluetooth = null,
    BleCentralAvailability Availability = BleCentralAvailability.Supported);
