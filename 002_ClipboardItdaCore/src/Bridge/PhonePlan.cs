namespace ClipboardItda.Core.Bridge;

/// <summary>The plan the phone serves this computer under, as the phone reported it.</summary>
public sealed record PhonePlan(string Tier, long ComputerLimit, long ApprovedComputers)
{
    /// <summary>
    /// A plan only when the three values form one: a short lowercase tier name, a limit of at
    /// least one computer, and an approved count from zero up to that limit. Anything else is null.
    /// </summary>
    public static PhonePlan? From(string? tier, long? computerLimit, long? approvedComputers)
    {
        if (tier is not { Length: > 0 and <= 32 }
            || !tier.All(character => char.IsAsciiLetterLower(character) || char.IsAsciiDigit(character) || character == '_')
            || computerLimit is not { } limit || limit is < 1 or > int.MaxValue
            || approvedComputers is not { } approved || approved < 0 || approved > limit)
        {
            return null;
        }

        return new PhonePlan(tier, limit, approved);
    }
}

/// <summary>The three-valued answer to asking the phone's plan; only Reported carries a plan.</summary>
public sealed record PhonePlanAnswer(PhonePlanStatus Status, PhonePlan? Plan)
{
    public static PhonePlanAnswer Declined { get; } = new(PhonePlanStatus.Declined, null);

    public static PhonePlanAnswer Unreachable { get; } = new(PhonePlanStatus.Unreachable, null);
}
