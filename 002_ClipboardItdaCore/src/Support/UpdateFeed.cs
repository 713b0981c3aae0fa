/*
 * Checks an HTTPS update manifest. CheckAsync downloads at most 64 KiB from the feed and hands the
 * bytes to Evaluate, which parses the JSON, compares versions and, through PackageFor, picks a
 * download for the running architecture. Failures to fetch, parse or validate become
 * UpdateResult.Unavailable rather than exceptions, apart from a null HttpClient. The feed, release
 * page, download and final redirected address must all pass IsAcceptable.
 */
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ClipboardItda.Core.Support;

public static class UpdateFeed
{
    /// <summary>
    /// 65,536 bytes, applied both to the declared Content-Length and to the bytes actually read.
    /// </summary>
    public const int MaxBytes = 64 * 1024;

    /// <summary>
    /// Any architecture other than Arm64, including 32-bit x86, maps to win-x64.
    /// </summary>
    public static string ThisRuntime =>
        RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "win-arm64" : "win-x64";

    /// <summary>
    /// Requires an absolute https URI with a host and no user-info part.
    /// </summary>
    public static bool IsAcceptable(Uri? address) =>
        address is not null && address.IsAbsoluteUri &&
        address.Scheme == Uri.UriSchemeHttps &&
        !string.IsNullOrEmpty(address.Host) &&
        string.IsNullOrEmpty(address.UserInfo);

    /// <summary>
    /// Surrounding whitespace is trimmed; blank, relative or non-https text gives null.
    /// </summary>
    public static Uri? ConfiguredAddress(string? text) =>
        !string.IsNullOrWhiteSpace(text) && Uri.TryCreate(text.Trim(), UriKind.Absolute, out var address) && IsAcceptable(address)
            ? address
            : null;

    public static UpdateResult Evaluate(ReadOnlySpan<byte> body, string currentVersion, Uri? feed = null, string? runtime = null)
    {
        // Empty or oversized bodies and an unparseable current version give Unavailable before any
        // JSON is read.
        if (body.Length > MaxBytes || body.Length == 0 || ReleaseVersion.Parse(currentVersion) is not { } current)
        {
            return UpdateResult.Unavailable;
        }

        Manifest manifest;
        try
        {
            manifest = JsonSerializer.Deserialize<Manifest>(body)!;
        }
        catch (JsonException)
        {
            return UpdateResult.Unavailable;
        }

        // A body of JSON null deserializes to null and fails this pattern too; the schema number
        // and app name must match exactly.
        if (manifest is not { SchemaVersion: 1, App: "clipboard-itda" } ||
            ReleaseVersion.Parse(manifest.Version) is not { } released ||
            !Uri.TryCreate(manifest.ReleasePage, UriKind.Absolute, out var page) || !IsAcceptable(page))
        {
            return UpdateResult.Unavailable;
        }
        // An equal version counts as current, not as an update.
        if (!(released > current))
        {
            return UpdateResult.Current;
        }

        // The package can be null while the result is still Available, leaving only the release
        // page.
        return new UpdateResult(UpdateState.Available, manifest.Version, page, PackageFor(manifest, feed, runtime ?? ThisRuntime));
    }

    private static UpdatePackage? PackageFor(Manifest manifest, Uri? feed, string runtime)
    {
        // A package is offered only with a known feed and a download on the same host, ignoring
        // case, with a 64-character hex digest and a size from 1 byte to 512 MiB (536,870,912); a
        // missing size fails the size test.
        if (feed is null || manifest.Downloads is null ||
            !manifest.Downloads.TryGetValue(runtime, out var download) || download is null ||
            !Uri.TryCreate(download.Url, UriKind.Absolute, out var address) || !IsAcceptable(address) ||
            !string.Equals(address.Host, feed.Host, StringComparison.OrdinalIgnoreCase) ||
            download.Sha256 is not { Length: 64 } digest || !digest.All(char.IsAsciiHexDigit) ||
            download.Size is not > 0 or > 512L * 1024 * 1024)
        {
            return null;
        }

        // Digests are accepted in either case and stored as uppercase hex.
        return new UpdatePackage(address, digest.ToUpperInvariant(), download.Size.Value);
    }

    private sealed record Manifest(
        [property: JsonPropertyName("schemaVersion")] int SchemaVersion,
        [property: JsonPropertyName("app")] string App,
        [property: JsonPropertyName("version")] string Version,
        [property: JsonPropertyName("releasePage")] string ReleasePage,
        [property: JsonPropertyName("downloads")] Dictionary<string, Download>? Downloads = null);

    private sealed record Download(
        [property: JsonPropertyName("url")] string Url,
        [property: JsonPropertyName("sha256")] string Sha256,
        [property: JsonPropertyName("size")] long? Size);

    public static async Task<UpdateResult> CheckAsync(Uri? feed, string currentVersion, HttpClient client, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(client);
        if (feed is null)
        {
            return UpdateResult.NotConfigured;
        }
        if (!IsAcceptable(feed))
        {
            return UpdateResult.Unavailable;
        }

        try
        {
            // Headers-read mode lets the Content-Length check run before any body is buffered.
            using var response = await client.GetAsync(feed, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                return UpdateResult.Unavailable;
            }
            // After redirects, the final URI must still be https and on the feed's host.
            if (response.RequestMessage?.RequestUri is { } final &&
                (!IsAcceptable(final) || final.Host != feed.Host))
            {
                return UpdateResult.Unavailable;
            }
            if (response.Content.Headers.ContentLength is > MaxBytes)
            {
                return UpdateResult.Unavailable;
            }

            using var body = await response.Content.ReadAsStreamAsync(cancellationToken);
            using var buffer = new MemoryStream();
            var chunk = new byte[8192];
            int read;
            while ((read = await body.ReadAsync(chunk, cancellationToken)) > 0)
            {
                // Checked before each write: a body of exactly 65,536 bytes is accepted, one more
                // byte returns Unavailable.
                if (buffer.Length + read > MaxBytes)
                {
                    return UpdateResult.Unavailable;
                }
                buffer.Write(chunk, 0, read);
            }
            // GetBuffer can be longer than the data, so only the first Length bytes are passed;
            // the feed is passed so PackageFor can check the download host.
            return Evaluate(buffer.GetBuffer().AsSpan(0, (int)buffer.Length), currentVersion, feed);
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or IOException)
        {
            // Network, timeout and stream errors all become Unavailable; other exception types
            // still propagate.
            return UpdateResult.Unavailable;
        }
    }
}
