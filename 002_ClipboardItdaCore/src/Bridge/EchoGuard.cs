using System.Security.Cryptography;
using System.Text;

namespace ClipboardItda.Core.Bridge;

/// 원격에서 넣은 값이 클립보드 관찰에 되돌아 잡히는 것을 막는 가드 (D-005b).
///
/// 원격에서 받아 쓴 값의 지문을 최근 몇 개 기억해 두고, 직후 잡히는 같은 값의 로컬 변경을 걸러 낸다.
public sealed class EchoGuard
{
    private readonly object _lock = new();
    private readonly Queue<string> _recent = new();
    private readonly int _remember;

    public EchoGuard(int remember = 8)
    {
        // Zero or negative still keeps one entry.
        _remember = Math.Max(1, remember);
    }

    /// 원격에서 들어온 값을 썼다. 직후 잡히는 로컬 변경은 되돌림이다.
    public void RecordRemoteWrite(string text) => Remember(Digest(text));

    /// 원격에서 들어온 PNG를 썼다.
    public void RecordRemoteWrite(ReadOnlySpan<byte> image) => Remember(Digest(image));

    /// 되돌림이면 true를 내고 그 기록을 지운다. 이 변경은 원격으로 보내지 않는다.
    public bool ShouldIgnore(string text) => Consume(Digest(text));

    /// PNG 바이트열이 되돌림인지 본다.
    public bool ShouldIgnore(ReadOnlySpan<byte> image) => Consume(Digest(image));

    private void Remember(string digest)
    {
        lock (_lock)
        {
            // A repeated remote write takes one slot, so one matching local change consumes it.
            if (_recent.Contains(digest))
                return;

            _recent.Enqueue(digest);

            // Oldest digests go first; with 8 remembered, the ninth remote write forgets the
            // first.
            while (_recent.Count > _remember)
                _recent.Dequeue();
        }
    }

    private bool Consume(string digest)
    {
        lock (_lock)
        {
            if (!_recent.Contains(digest))
                return false;

            // 소비한 값만 걷어 낸다. 같은 글을 잠시 뒤 다시 복사하면 다시 보낸다 — 되돌림 방지가
            // 사용자의 의도된 반복 복사까지 막으면 안 된다.
            var remaining = _recent.Where(entry => entry != digest).ToArray();
            // Queue has no remove-by-value, so the rest is rebuilt in its original order.
            _recent.Clear();

            foreach (var entry in remaining)
                _recent.Enqueue(entry);

            return true;
        }
    }

    public void Clear()
    {
        lock (_lock) _recent.Clear();
    }

    /// Unicode 원문에서 직접 계산한다. 정규화하면 NFC와 NFD처럼 보이는 글이 같은 지문으로 묶인다.
    private static string Digest(string? text) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text ?? string.Empty)));

    /// <summary>
    /// Text and image digests share one queue; an image matches only by its exact bytes.
    /// </summary>
    private static string Digest(ReadOnlySpan<byte> bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));
}
