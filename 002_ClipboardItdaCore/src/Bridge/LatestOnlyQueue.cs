namespace ClipboardItda.Core.Bridge;

/// 아직 처리하지 않은 값 중 가장 최근 것 하나만 보관한다(D-005).
///
/// 새 값이 오면 처리되지 않은 이전 값은 버려진다.
public sealed class LatestOnlyQueue<T> where T : class
{
    private readonly object _lock = new();
    private T? _pending;

    public bool HasPending
    {
        // Null marks "nothing pending", which is why T must be a reference type.
        get { lock (_lock) return _pending is not null; }
    }

    /// 처리하지 못한 이전 값을 반환한다. null이면 앞선 값이 기다리지 않았다는 뜻이다.
    public T? Offer(T item)
    {
        lock (_lock)
        {
            var abandoned = _pending;
            // Always overwrites; returning the replaced value lets the caller report the drop.
            _pending = item;
            return abandoned;
        }
    }

    /// 보관된 값이 있으면 하나를 내보내고 비운다. 없으면 null이다.
    public T? Take()
    {
        lock (_lock)
        {
            var value = _pending;
            // Emptying the slot hands each value out at most once.
            _pending = null;
            return value;
        }
    }

    /// 연결을 끊거나 화면이 내려갈 때 남은 값을 비운다.
    public void Clear()
    {
        lock (_lock) _pending = null;
    }
}
