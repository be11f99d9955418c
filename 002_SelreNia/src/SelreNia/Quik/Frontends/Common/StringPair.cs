/*
 * Holds two strings as an immutable value that compares and hashes them ordinally, so it can serve
 * as a composite key in hash-based collections.
 */
namespace SelreNia.Quik.Frontends.Common
{
    internal readonly struct StringPair : System.IEquatable<StringPair>
    {
        public readonly string First, Second;
        public StringPair(string first, string second) => (First, Second) = (first, second);
        public bool Equals(StringPair other) => string.Equals(First, other.First, System.StringComparison.Ordinal) && string.Equals(Second, other.Second, System.StringComparison.Ordinal);
        public override bool Equals(object obj) { if(obj is StringPair pair) return Equals(pair); return false; }
        public override int GetHashCode() {
            unchecked {
                int firstHash = First != null ? System.StringComparer.Ordinal.GetHashCode(First) : 0;
                int secondHash = Second != null ? System.StringComparer.Ordinal.GetHashCode(Second) : 0;
                // Multiplying the first hash by 397 keeps swapped pairs such as (a, b) and (b, a)
                // from usually hashing alike; a null string contributes 0, matching Equals
                // treating two nulls as equal.
                return (firstHash * 397) ^ secondHash;
            }
        }
    }
}
