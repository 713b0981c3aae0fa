using System.Text;

namespace ClipboardItda.Core.Bridge;

/// PC 클립보드 텍스트 검증 (D-005).
public static class ClipboardText
{
    /// 스마트폰으로 보낼 수 있는 최대 UTF-8 바이트.
    public const int MaxBytes = 4_096;

    /// UTF-8 바이트 길이를 잰다. 문자 수나 UTF-16 길이가 아니다.
    public static int ByteCount(string? text) => text is null ? 0 : Encoding.UTF8.GetByteCount(text);

    /// 보낼 수 없는 사유. None이면 보낼 수 있다.
    public static ClipboardTextProblem Check(string? text)
    {
        // Whitespace-only text counts as empty. The check order decides which problem is reported
        // when several apply.
        if (string.IsNullOrWhiteSpace(text))
            return ClipboardTextProblem.Empty;

        if (text.Contains('\0', StringComparison.Ordinal))
            return ClipboardTextProblem.ContainsNul;

        // The limit is in UTF-8 bytes: 4096 ASCII characters fit, but only 1365 three-byte Hangul
        // syllables (4095 bytes).
        return ByteCount(text) > MaxBytes ? ClipboardTextProblem.TooLarge : ClipboardTextProblem.None;
    }

    /// <summary>
    /// None and any unlisted value map to null, meaning no error code.
    /// </summary>
    public static string? ErrorCode(ClipboardTextProblem problem) => problem switch
    {
        ClipboardTextProblem.Empty => "CLIPBOARD_EMPTY",
        ClipboardTextProblem.TooLarge => "CLIPBOARD_TOO_LARGE",
        ClipboardTextProblem.ContainsNul => "CLIPBOARD_CONTAINS_NUL",
        _ => null,
    };

    /// 한도까지 남은 바이트. 화면의 "남은 바이트" 표시에 쓴다.
    public static int RemainingBytes(string? text) => Math.Max(0, MaxBytes - ByteCount(text));
}
