using ClipboardItda.Core.Security;

namespace ClipboardItda.Core.Transport;

/// <summary>한 peer로 가는 경로 — 주소, 포트, 인증서 지문.</summary>
/// <remarks>
/// <para>세 칸은 따로 검사한다.  <see cref="Host"/>가 허용 범위 안인지(주소 검증),
/// <see cref="Port"/>가 1..65535인지, <see cref="Fingerprint"/>가 64자 소문자 hex인지(지문 모양).
/// 형식이 맞는 지문이 <i>이 peer의 것인지</i>는 상위 계층 문제다.</para>
/// </remarks>
public sealed record TransportEndpoint(string Host, int Port, string Fingerprint)
{
    /// <summary><b>소켓을 열기 전에</b> 세 칸을 검증한다 — 어기면 <c>INVALID_CONFIG</c> 실패.</summary>
    public void Validate(AddressPolicy policy)
    {
        // Host is checked first, so a config with both a bad host and a bad port reports only the
        // host.
        if (!AddressValidation.IsAllowed(Host, policy))
        {
            throw Invalid($"Host '{Host}' is not an allowed address under policy {policy}.");
        }

        // Port 0 and negative values are rejected as well as values above 65535.
        if (Port is < 1 or > 65535)
        {
            throw Invalid($"Port {Port} is outside 1..65535.");
        }

        // 형식만 검증한다. 이게 peer의 지문인지는 여기서 알 수 없다.
        if (!CertificateFingerprint.IsWellFormed(Fingerprint))
        {
            throw Invalid("Certificate pin must be 64 lowercase hex characters.");
        }
    }

    /// <summary>
    /// Every preflight failure carries "not_sent" because no socket was opened, so IsSafeToRetry is
    /// true for all of them.
    /// </summary>
    private static TransportFailure Invalid(string message) =>
        new("INVALID_CONFIG", "preflight", "not_sent", message);
}
