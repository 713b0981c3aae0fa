using System.Text;
using ClipboardItda.Core.Pairing;

namespace ClipboardItda.Core.Pairing;

public static class DeviceName
{
    public const int MaxBytes = 128;

    /// <summary>
    /// A valid name is non-empty, has no leading or trailing whitespace or control characters, and
    /// is at most 128 UTF-8 bytes.
    /// </summary>
    public static bool IsValid(string? value)
    {
        return value is { Length: > 0 }
               && value == value.Trim()
               && Encoding.UTF8.GetByteCount(value) <= MaxBytes
               && !value.Any(char.IsControl);
    }

    public static string Sanitize(string? value, string fallback = "Windows PC")
    {
        // Control characters are stripped before trimming, so whitespace they hid at either end is
        // also removed.
        string candidate = new((value ?? string.Empty).Where(character => !char.IsControl(character)).ToArray());
        candidate = candidate.Trim();
        if (candidate.Length == 0)
        {
            return fallback;
        }

        while (Encoding.UTF8.GetByteCount(candidate) > MaxBytes)
        {
            // This drops one character at a time (both halves of a surrogate pair) and re-trims,
            // so a cut never leaves trailing whitespace or half a pair.
            candidate = candidate[..^(candidate.Length > 1 && char.IsSurrogatePair(candidate[^2], candidate[^1]) ? 2 : 1)].Trim();
            if (candidate.Length == 0)
            {
                return fallback;
            }
        }

        return candidate;
    }
}
