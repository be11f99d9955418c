using System.Collections.Generic;
using System.Linq;

namespace Rwb
{
    /// <summary>
    /// Collects distinct pairs from any thread until a consumer drains them; duplicates collapse
    /// through Rwe equality in the set.
    /// </summary>
    internal class SecurityRequestBuffer
    {
        private readonly object syncRoot = new object();

        private readonly HashSet<Rwe> items = new HashSet<Rwe>();

        public void Add(string first, string second)
        {
            // Pairs with either part null or empty are dropped silently rather than stored.
            if (string.IsNullOrEmpty(first) || string.IsNullOrEmpty(second)) return;
            lock (this.syncRoot)
            {
                Rwe item = new Rwe(first, second);

                this.items.Add(item);
            }
        }

        public Rwe[] TakeAll()
        {
            lock (this.syncRoot)
            {
                // Copy and clear happen under one lock, so an Add racing with TakeAll lands either
                // in this batch or the next, never lost.
                Rwe[] result = this.items.ToArray();

                this.items.Clear();

                return result;
            }
        }
    }
}
