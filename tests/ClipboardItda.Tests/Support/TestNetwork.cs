using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace ClipboardItda.Tests.Support;

/// <summary>
/// The private address the test script gives the tests' network namespace, and a self-signed
/// certificate for servers the tests run there.
/// </summary>
public static class TestNetwork
{
    public static string Host => Environment.GetEnvironmentVariable("CLIPBOARD_ITDA_TEST_HOST")
        ?? throw new InvalidOperationException("Run the tests with the README's test command (./test.sh).");

    public static IPAddress Address => IPAddress.Parse(Host);

    public static X509Certificate2 SelfSigned(string name)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=" + name, key, HashAlgorithmName.SHA256);
        using var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        return X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
    }
}

/// <summary>A clock the test moves by hand.</summary>
public sealed class ManualTime(DateTimeOffset start) : TimeProvider
{
    public DateTimeOffset Now { get; set; } = start;

    public override DateTimeOffset GetUtcNow() => Now;

    public void Advance(TimeSpan by) => Now += by;
}
