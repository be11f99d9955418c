using System.Collections.Generic;
using System.Linq;
using Quik.Models;

namespace Quik.Bridge
{
    /// <summary>
    /// Collects distinct pairs from any thread until a consumer drains them; duplicates collapse
    /// through StringPair equality in the set.
    /// </summary>
    internal class SecurityRequestBuffer
    {
        private readonly object syncRoot = new object();

        private readonly HashSet<StringPair> items = new HashSet<StringPair>();

        public void Add(string first, string second)
        {
            // Pairs with either part null or empty are dropped silently rather than stored.
            if (string.IsNullOrEmpty(first) || string.IsNullOrEmpty(second)) return;
            lock (this.syncRoot)
            {
                StringPair item = new StringPair(first, second);

                this.items.Add(item);
            }
        }

        public StringPair[] TakeAll()
        {
            lock (this.syncRoot)
            {
                // Copy and clear happen under one lock, so an Add racing with TakeAll lands either
                // in this batch or the next, never lost.
                StringPair[] result = this.items.ToArray();

                this.items.Clear();

                return result;
            }
        }
    }
}
