/*
 * Parses and orders release versions made of exactly three dot-separated decimal components. Parse
 * is the only way to build a populated value; every comparison operator goes through CompareTo, ==
 * and != go through the structural Equals, and ToString rebuilds text that Parse accepts again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace ClipboardItda.Core.Support
{
    /// <summary>
    /// 버전 비교 — 구분은 반드시 '.'이고 성분은 한 자리 이상 숫자이며 문화권과 무관하게 수로 비교한다.
    /// </summary>
    public readonly struct ReleaseVersion : IComparable<ReleaseVersion>, IEquatable<ReleaseVersion>
    {
        private readonly int[] _parts;

        private ReleaseVersion(int[] parts) => _parts = parts;

        /// <summary>한 자리 이상의 숫자로만 된 점 구분 세 성분이면 받는다.</summary>
        public static ReleaseVersion? Parse(string? value)
        {
            if (value is null)
            {
                return null;
            }

            string[] pieces = value.Split('.');
            if (pieces.Length != 3)
            {
                return null;
            }

            var parts = new int[3];
            for (int index = 0; index < 3; index++)
            {
                string piece = pieces[index];

                // 아스키 숫자만 허용한다 — char.IsDigit는 다른 문자 체계의 숫자도 참이다.
                // 앞에 0을 붙인 성분은 받지 않는다.
                if (piece.Length == 0 || piece.Length > 1 && piece[0] == '0'
                    || !piece.All(char.IsAsciiDigit) || !int.TryParse(piece, out parts[index]))
                {
                    // Reached for empty pieces, "01" or "1a"; TryParse also refuses digit runs
                    // beyond int range, such as "99999999999". A lone "0" passes.
                    return null;
                }
            }

            return new(parts);
        }

        public int CompareTo(ReleaseVersion other)
        {
            // Compares major first, then minor, then patch: 1.10.0 against 1.9.3 stops at index 1
            // with 10 > 9, so it is greater, unlike a text comparison.
            for (int index = 0; index < 3; index++)
            {
                int order = _parts[index].CompareTo(other._parts[index]);
                if (order != 0)
                {
                    return order;
                }
            }

            return 0;
        }

        public static bool operator <(ReleaseVersion left, ReleaseVersion right) => left.CompareTo(right) < 0;

        public static bool operator >(ReleaseVersion left, ReleaseVersion right) => left.CompareTo(right) > 0;

        public static bool operator <=(ReleaseVersion left, ReleaseVersion right) => left.CompareTo(right) <= 0;

        public static bool operator >=(ReleaseVersion left, ReleaseVersion right) => left.CompareTo(right) >= 0;

        public static bool operator ==(ReleaseVersion left, ReleaseVersion right) => left.Equals(right);

        public static bool operator !=(ReleaseVersion left, ReleaseVersion right) => !(left == right);

        /// <summary>
        /// Because leading zeros are refused, this gives back the text that was parsed, e.g.
        /// "1.10.0".
        /// </summary>
        public override string ToString() => string.Join('.', _parts);

        /// <summary>
        /// Hashes by element values, not array identity, so equal versions held in separate arrays
        /// hash alike, matching Equals.
        /// </summary>
        public override int GetHashCode() => _parts is null
            ? 0
            : ((IStructuralEquatable)_parts).GetHashCode(EqualityComparer<int>.Default);

        public override bool Equals(object? obj) => obj is ReleaseVersion other && Equals(other);

        public bool Equals(ReleaseVersion other) => _parts is null
            ? other._parts is null
            : ((IStructuralEquatable)_parts).Equals(other._parts, EqualityComparer<int>.Default);
    }
}
