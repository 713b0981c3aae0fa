namespace ClipboardItda.Platform.System;

/// <summary>The outcome of checking the installed package's signature.</summary>
public enum SignatureVerdict { Trusted, NotTrusted, OtherPublisher }

/// <summary>The user's appearance choice; <see cref="System"/> follows the OS.</summary>
public enum ThemePreference { System, Light, Dark }

/// <summary>The user's UI language; <see cref="System"/> follows the OS.</summary>
public enum AppLanguage { System, Korean, English, Japanese }

/// <summary>How clipboard content travels to the phone.</summary>
public enum ClipboardTransport { Lan, Bluetooth }

/// <summary>The network route between this PC and the phone.</summary>
public enum NetworkPath { SameNetwork, PhoneHotspot, Bluetooth }
