using System;

namespace ClipboardItda.Core.Support
{
    /// <summary>
    /// 업데이트 목록의 한 항목 — 받을 곳과 무결성 자료.
    /// </summary>
    public sealed record UpdatePackage(Uri Address, string Sha256, long Size)
    {
        /// <summary>패키지 크기의 상한(512 MiB).</summary>
        public const long MaxBytes = 512L * 1024 * 1024;
    }

    /// <summary>
    /// 업데이트 점검 결과 — 상태와, 새 판본이 있으면 그 판본·받을 곳·패키지.
    /// </summary>
    public sealed record UpdateResult(
        UpdateState State, string? Version = null, Uri? Page = null, UpdatePackage? Package = null)
    {
        /// <summary>
        /// The results without a new release are shared instances, with Version, Page and Package
        /// all null.
        /// </summary>
        public static UpdateResult NotConfigured { get; } = new(UpdateState.NotConfigured);

        public static UpdateResult Current { get; } = new(UpdateState.Current);

        public static UpdateResult Unavailable { get; } = new(UpdateState.Unavailable);
    }
}
