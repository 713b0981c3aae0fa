/*
 * Holds the wire kind string of each pairing message plus a set of all of them; PairingEngine
 * passes the Approve, Status and Credentials kinds to PairingMessages.Bound.
 */
namespace ClipboardItda.Core.Pairing;

/// <summary>The inner app-layer messages pairing uses. Kind strings are kept exactly.</summary>
public static class PairingKind
{
    public const string Info = "pair_info";
    public const string Join = "pair_join";
    public const string Status = "pair_status";
    public const string Approve = "pair_approve";
    public const string Credentials = "pair_credentials";
    public const string PersistAck = "pair_persist_ack";
    public const string Cancel = "pair_cancel";

    /// <summary>
    /// Ordinal comparison makes membership case-sensitive, so "Pair_Join" is not in the set.
    /// </summary>
    public static readonly IReadOnlySet<string> All = new HashSet<string>(
        [Info, Join, Status, Approve, Credentials, PersistAck, Cancel],
        StringComparer.Ordinal);
}
