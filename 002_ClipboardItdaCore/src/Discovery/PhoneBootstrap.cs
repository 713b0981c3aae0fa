namespace ClipboardItda.Core.Discovery;

/// <summary>
/// Joins the advertisements a discovery window collected into one entry per phone.
/// </summary>
public static class PhoneBootstrap
{
    /// <summary>
    /// One phone per device id, its endpoints joined, distinct and ordered. Two advertisements of
    /// one device that name different fingerprints mark it as conflicting, and neither fingerprint
    /// is trusted.
    /// </summary>
    public static IReadOnlyList<AdvertisedPhone> Merge(IEnumerable<AdvertisedPhone> phones)
    {
        ArgumentNullException.ThrowIfNull(phones);
        return phones
            .GroupBy(phone => phone.DeviceId, StringComparer.Ordinal)
            .OrderBy(group => group.Key, StringComparer.Ordinal)
            .Select(group =>
            {
                var fingerprints = group.Select(phone => phone.Fingerprint).OfType<string>().Distinct(StringComparer.Ordinal).ToList();
                var conflicting = fingerprints.Count > 1 || group.Any(phone => phone.ConflictingFingerprints);
                return new AdvertisedPhone(
                    group.Key,
                    [.. group.SelectMany(phone => phone.Endpoints).Distinct().Order()],
                    conflicting ? null : fingerprints.FirstOrDefault(),
                    conflicting);
            })
            .ToList();
    }
}
