/*
 * Holds a pair of strings as one immutable value key, compared ordinally and case-sensitively so
 * both parts must match exactly; null parts are allowed and hash as zero.
 */
namespace Keys
{
    internal readonly struct StringPairKey : System.IEquatable<StringPairKey>
    {
        #region Нестатические поля, свойства и индексаторы

        public readonly string First;

        public readonly string Second;

        #endregion

        #region Конструкторы

        public StringPairKey(string first, string second)
        {
            this.First = first;
            Second = second;
        }

        #endregion

        #region Реализации интерфейсов

        /// <summary>
        /// Two null parts count as equal here, matching the zero hash that GetHashCode gives for
        /// null.
        /// </summary>
        public bool Equals(StringPairKey other)
            => string.Equals(this.First, other.First, System.StringComparison.Ordinal) && string.Equals(Second, other.Second, System.StringComparison.Ordinal);

        public override bool Equals(object obj)
        {
            if (obj is StringPairKey key)
            {
                return Equals(key);
            }

            return false;
        }

        public override int GetHashCode()
        {
            int firstHash = this.First != null ? System.StringComparer.Ordinal.GetHashCode(this.First) : 0;
            int secondHash = Second != null ? System.StringComparer.Ordinal.GetHashCode(Second) : 0;
            // Scaling the first hash by 397 keeps swapped pairs such as ("a","b") and ("b","a")
            // from always colliding, as a plain XOR would.
            return (firstHash * 397) ^ secondHash;
        }

        #endregion
    }
}
