using System;
using System.Collections.Generic;

namespace ClipboardItda.Core.Support
{
    /// <summary>
    /// 첫 구매 유도 세는 방식. 일곱 번째 보냄부터는 일곱 번마다, 경계는 넘을 때(도달)로 본다.
    /// </summary>
    public sealed class PurchaseReminder
    {
        public const int Milestone = 7;
        private string _day = string.Empty;
        private readonly HashSet<Guid> _today = [];
        /// <summary>
        /// Holds the milestone index last dismissed. Dismissing at 9 transfers stores 1, so the
        /// reminder returns at 14, because 14/7 = 2 &gt; 1.
        /// </summary>
        private int _dismissed;

        /// <summary>오늘 센 횟수(같은 전송은 한 번만 센다).</summary>
        public int Count => _today.Count;

        /// <summary>버린 뒤로 새 경계(7의 배수)에 닿았으면 true.</summary>
        public bool NeedsReminder => Count / Milestone > _dismissed;

        /// <summary>전송 하나를 센다 — 같은 전송 ID는 두 번 세지 않는다.</summary>
        public void Record(Guid transferId, string day)
        {
            StartDayIfNeeded(day);
            // Adding an ID that is already present does nothing, so a repeated transfer leaves
            // Count unchanged.
            _ = _today.Add(transferId);
        }

        /// <summary>버리기 — 현재 개수까지는 다시 나타나지 않는다.</summary>
        public void Dismiss() => _dismissed = Count / Milestone;

        /// <summary>날이 바뀌면 센 개수와 버린 경계를 지우고 오늘에 맞춘다.</summary>
        private void StartDayIfNeeded(string day)
        {
            if (_day == day)
            {
                return;
            }

            _day = day;
            _today.Clear();
            _dismissed = 0;
        }

        /// <summary>오늘 판정의 기준 날짜(연-월-일).</summary>
        public static string Today(DateTimeOffset now) => now.ToString("yyyy-MM-dd");
    }
}
