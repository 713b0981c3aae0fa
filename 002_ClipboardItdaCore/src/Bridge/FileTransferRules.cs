using System.Diagnostics.CodeAnalysis;
using ClipboardItda.Core.Discovery;
using ClipboardItda.Core.Security;

namespace ClipboardItda.Core.Bridge;

/// <summary>
/// The rules a moved file's id, digest, name and landing place follow on this computer.
/// </summary>
public static class FileTransferRules
{
    private const int MaxNameLength = 200;

    private static readonly char[] Unsafe = ['<', '>', ':', '"', '/', '\\', '|', '?', '*'];

    private static readonly Dictionary<string, string> MimeTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        [".txt"] = "text/plain",
        [".png"] = "image/png",
        [".jpg"] = "image/jpeg",
        [".jpeg"] = "image/jpeg",
        [".gif"] = "image/gif",
        [".pdf"] = "application/pdf",
        [".zip"] = "application/zip",
        [".mp4"] = "video/mp4",
    };

    /// <summary>A file id is a canonical lowercase UUID.</summary>
    public static bool IsCanonicalId([NotNullWhen(true)] string? id) => DiscoveryAdvertisement.IsCanonicalUuid(id);

    /// <summary>A digest is 64 lowercase hex characters.</summary>
    public static bool IsSha256([NotNullWhen(true)] string? value) => CertificateFingerprint.IsWellFormed(value);

    /// <summary>
    /// The last path segment of <paramref name="name"/>, with characters no Windows name may hold
    /// replaced, so joining it to a folder never leaves that folder. Nothing usable gives "file".
    /// </summary>
    public static string SafeName(string? name)
    {
        var last = (name ?? string.Empty).Split('/', '\\')[^1];
        var cleaned = new string(last.Select(character => char.IsControl(character) || Unsafe.Contains(character) ? '_' : character).ToArray())
            .Trim().TrimEnd('.');
        if (cleaned.Length > MaxNameLength)
        {
            var extension = Path.GetExtension(cleaned);
            extension = extension.Length < 16 ? extension : string.Empty;
            cleaned = cleaned[..(MaxNameLength - extension.Length)] + extension;
        }

        return cleaned.Length == 0 || cleaned.All(character => character == '.') ? "file" : cleaned;
    }

    /// <summary>The MIME type for a name's extension; unknown ones are application/octet-stream.</summary>
    public static string MimeFor(string? name)
        => MimeTypes.TryGetValue(Path.GetExtension(name ?? string.Empty), out var mime) ? mime : "application/octet-stream";

    /// <summary>
    /// A path in <paramref name="directory"/> that nothing holds yet: the safe name, else the safe
    /// name with " (2)", " (3)" and so on before its extension.
    /// </summary>
    public static string UniqueDestination(string directory, string? name)
    {
        var safe = SafeName(name);
        var stem = Path.GetFileNameWithoutExtension(safe);
        var extension = Path.GetExtension(safe);
        var candidate = Path.Combine(directory, safe);
        for (var number = 2; File.Exists(candidate) || Directory.Exists(candidate); number++)
        {
            candidate = Path.Combine(directory, $"{stem} ({number}){extension}");
        }

        return candidate;
    }
}
