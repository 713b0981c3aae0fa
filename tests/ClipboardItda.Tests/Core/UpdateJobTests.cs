/*
 * Runs the update path end to end against HttpsTestServer. It serves a feed and a random package,
 * checks the feed with a client that trusts the test certificate, and downloads the package. A
 * download lands on disk only when the package matches its digest. A client without that trust
 * sees no update at all.
 */
using System.Security.Cryptography;
using ClipboardItda.Core.Support;
using ClipboardItda.Tests.Support;

namespace ClipboardItda.Tests.Core;

public class UpdateJobTests
{
    [Fact]
    public async Task A_newer_release_is_found_and_its_package_lands_only_when_its_digest_matches()
    {
        await using var server = new HttpsTestServer();
        var package = RandomNumberGenerator.GetBytes(200_000);
        server.Serve("/pkg", package);
        // The manifest carries the lowercase SHA-256 and the exact size of the package it points
        // to.
        server.Serve("/feed.json", SupportRulesTests.Manifest("1.4.0", server.Address("/pkg").ToString(), Convert.ToHexStringLower(SHA256.HashData(package)), package.Length));
        using var client = server.TrustingClient();
        var folder = Directory.CreateTempSubdirectory().FullName;
        try
        {
            var result = await UpdateFeed.CheckAsync(server.Address("/feed.json"), "1.0.0", client);

            Assert.Equal(UpdateState.Available, result.State);
            Assert.Equal("1.4.0", result.Version);
            var target = Path.Combine(folder, "setup.exe");
            // The first fetch succeeds and the file holds exactly the served bytes.
            Assert.True(await UpdateDownload.FetchAsync(result.Package!, target, client));
            Assert.Equal(package, await File.ReadAllBytesAsync(target));

            var tampered = Path.Combine(folder, "tampered.exe");
            // With a digest that cannot match, FetchAsync returns false. The only file left in the
            // folder is the earlier download, so the failed target is not kept.
            Assert.False(await UpdateDownload.FetchAsync(result.Package! with { Sha256 = new string('0', 64) }, tampered, client));
            Assert.Equal([target], Directory.GetFiles(folder));

            using var untrusting = new HttpClient();
            // A default HttpClient rejects the test server's certificate, and CheckAsync reports
            // this as Unavailable rather than throwing.
            Assert.Equal(UpdateState.Unavailable, (await UpdateFeed.CheckAsync(server.Address("/feed.json"), "1.0.0", untrusting)).State);
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }
}
