using System.Net;

namespace ClipboardItda.Tests.Support;

/// <summary>
/// The private address the test script gives the tests' network namespace.
/// </summary>
public static class TestNetwork
{
    public static string Host => Environment.GetEnvironmentVariable("CLIPBOARD_ITDA_TEST_HOST")
        ?? throw new InvalidOperationException("Run the tests with the README's test command (./test.sh).");

    public static IPAddress Address => IPAddress.Parse(Host);
}

/// <summary>A clock the test moves by hand.</summary>
public sealed class ManualTime(DateTimeOffset start) : TimeProvider
{
    public DateTimeOffset Now { get; set; } = start;

    public override DateTimeOffset GetUtcNow() => Now;

    public void Advance(TimeSpan by) => Now += by;
}
