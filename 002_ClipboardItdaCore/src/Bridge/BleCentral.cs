namespace ClipboardItda.Core.Bridge;

/// <summary>How this computer's BLE central availability is spelled on the wire.</summary>
public static class BleCentral
{
    /// <summary>The member's name in snake case: PoweredOff is "powered_off".</summary>
    public static string ToWire(BleCentralAvailability availability)
    {
        var name = availability.ToString();
        var wire = new System.Text.StringBuilder(name.Length + 4);
        foreach (var character in name)
        {
            if (char.IsUpper(character) && wire.Length > 0)
            {
                wire.Append('_');
            }

            wire.Append(char.ToLowerInvariant(character));
        }

        return wire.ToString();
    }
}
