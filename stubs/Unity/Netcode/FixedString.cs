// Stand-in for Unity Collections' FixedString types: only the members the game calls.
using System;
using System.Text;

namespace Unity.Collections
{
    /// <summary>Cuts text to a FixedString's capacity in UTF-8 bytes, at a character boundary.</summary>
    static class FixedText
    {
        internal static string Fit(string s, int capacity)
        {
            if (string.IsNullOrEmpty(s)) return "";
            if (Encoding.UTF8.GetByteCount(s) <= capacity) return s;
            int n = 0, i = 0;
            while (i < s.Length)
            {
                int step = char.IsSurrogatePair(s, i) ? 2 : 1;
                int bytes = Encoding.UTF8.GetByteCount(s.Substring(i, step));
                if (n + bytes > capacity) break;
                n += bytes; i += step;
            }
            return s.Substring(0, i);
        }
    }

    /// <summary>Text of up to 29 UTF-8 bytes held by value; longer text is cut.</summary>
    public struct FixedString32Bytes : IEquatable<FixedString32Bytes>
    {
        readonly string text;
        public FixedString32Bytes(string source) { text = FixedText.Fit(source, 29); }
        /// <summary>Length in UTF-8 bytes.</summary>
        public int Length => Encoding.UTF8.GetByteCount(text ?? "");
        public static implicit operator FixedString32Bytes(string s) => new FixedString32Bytes(s);
        public bool Equals(FixedString32Bytes other) => ToString() == other.ToString();
        public override bool Equals(object obj) => obj is FixedString32Bytes o && Equals(o);
        public override int GetHashCode() => ToString().GetHashCode();
        public override string ToString() => text ?? "";
    }

    /// <summary>Text of up to 61 UTF-8 bytes held by value; longer text is cut.</summary>
    public struct FixedString64Bytes : IEquatable<FixedString64Bytes>
    {
        readonly string text;
        public FixedString64Bytes(string source) { text = FixedText.Fit(source, 61); }
        public static implicit operator FixedString64Bytes(string s) => new FixedString64Bytes(s);
        public bool Equals(FixedString64Bytes other) => ToString() == other.ToString();
        public override bool Equals(object obj) => obj is FixedString64Bytes o && Equals(o);
        public override int GetHashCode() => ToString().GetHashCode();
        public override string ToString() => text ?? "";
    }

    /// <summary>Text of up to 125 UTF-8 bytes held by value; longer text is cut.</summary>
    public struct FixedString128Bytes : IEquatable<FixedString128Bytes>
    {
        readonly string text;
        public FixedString128Bytes(string source) { text = FixedText.Fit(source, 125); }
        public static implicit operator FixedString128Bytes(string s) => new FixedString128Bytes(s);
        public bool Equals(FixedString128Bytes other) => ToString() == other.ToString();
        public override bool Equals(object obj) => obj is FixedString128Bytes o && Equals(o);
        public override int GetHashCode() => ToString().GetHashCode();
        public override string ToString() => text ?? "";
    }

    /// <summary>Text of up to 509 UTF-8 bytes held by value; longer text is cut.</summary>
    public struct FixedString512Bytes : IEquatable<FixedString512Bytes>
    {
        readonly string text;
        public FixedString512Bytes(string source) { text = FixedText.Fit(source, 509); }
        public static implicit operator FixedString512Bytes(string s) => new FixedString512Bytes(s);
        public bool Equals(FixedString512Bytes other) => ToString() == other.ToString();
        public override bool Equals(object obj) => obj is FixedString512Bytes o && Equals(o);
        public override int GetHashCode() => ToString().GetHashCode();
        public override string ToString() => text ?? "";
    }
}
