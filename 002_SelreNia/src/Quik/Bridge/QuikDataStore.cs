/*
 * Holds the bridge's shared state: the symbol table, the per-symbol price steps, the encoded tick
 * histories and a queue of pending requests for the terminal side. A history is created only after
 * a price step is known for its symbol. The requests queue is filled by AddRequest and emptied all
 * at once by TakeRequests. Clear resets every collection.
 */
using System.Collections.Generic;
using System.Linq;
using Quik.Models;

namespace Quik.Bridge
{
    /// <summary>
    /// Thread-safe cache: symbols and requests lock on their own collections, while tick history
    /// and price steps lock syncRoot.
    /// </summary>
    internal sealed class QuikDataStore
    {
        private readonly Dictionary<string, QuikSymbol> symbols = new Dictionary<string, QuikSymbol>();

        /// <summary>
        /// One TickEncoder per symbol, created with that symbol's price step.
        /// </summary>
        private readonly Dictionary<string, TickEncoder> tickHistories = new Dictionary<string, TickEncoder>();

        private readonly Dictionary<string, double> priceSteps = new Dictionary<string, double>();

        private readonly List<QuikEvent> requests = new List<QuikEvent>();

        private readonly object syncRoot = new object();

        public void AddPriceStep(QuikSymbol symbol)
        {
            lock (syncRoot)
            {
                // The first step for a symbol is kept, and later values are ignored until Clear.
                if (!this.priceSteps.ContainsKey(symbol.SymbolId))
                {
                    this.priceSteps.Add(symbol.SymbolId, symbol.PriceStep);
                }
            }
        }

        public void SetSymbols(QuikSymbol[] items)
        {
            lock (this.symbols)
            {
                // The whole table is replaced on each call. When ids repeat within the array, the
                // first symbol wins.
                this.symbols.Clear();
                foreach (QuikSymbol symbol in items)
                {
                    if (!this.symbols.ContainsKey(symbol.SymbolId))
                    {
                        this.symbols.Add(symbol.SymbolId, symbol);
                    }
                }
            }
        }

        public bool AddTick(QuikTick tick)
        {
            bool added = false;
            lock (this.syncRoot)
            {
                if (this.tickHistories.ContainsKey(tick.SymbolId))
                {
                    // An existing history accepts the tick according to what the encoder returns.
                    added = this.tickHistories[tick.SymbolId].AppendTick(tick);
                    return added;
                }
                // A new history starts only when a price step is known. For example, a tick for X
                // before AddPriceStep(X) returns false and is lost, while after it a history is
                // created with X's step.
                if (this.priceSteps.ContainsKey(tick.SymbolId))
                {
                    this.tickHistories.Add(tick.SymbolId, new TickEncoder(this.priceSteps[tick.SymbolId]));
                    added = this.tickHistories[tick.SymbolId].AppendTick(tick);
                }
            }
            return added;
        }

        public void AddRequest(QuikEvent request)
        {
            lock (this.requests)
            {
                this.requests.Add(request);
            }
        }

        public List<QuikEvent> TakeRequests()
        {
            List<QuikEvent> result;
            lock (this.requests)
            {
                // Copying and clearing under one lock means a request added concurrently lands
                // either in this batch or the next, never both or neither.
                result = this.requests.ToList<QuikEvent>();
                this.requests.Clear();
            }
            return result;
        }

        public QuikSymbol[] GetSymbols()
        {
            QuikSymbol[] result;
            lock (this.symbols)
            {
                result = this.symbols.Values.ToArray<QuikSymbol>();
            }
            return result;
        }

        public QuikSymbol GetSymbol(string symbolId)
        {
            QuikSymbol symbol;
            lock (this.symbols)
            {
                symbol = (this.symbols.ContainsKey(symbolId) ? this.symbols[symbolId] : null);
            }
            return symbol;
        }

        public byte[] GetTicks(string symbolId)
        {
            byte[] result;
            lock (this.syncRoot)
            {
                // Null means no history exists for the symbol.
                result = (this.tickHistories.ContainsKey(symbolId) ? this.tickHistories[symbolId].GetBytes() : null);
            }
            return result;
        }

        public void Clear()
        {
            // Each collection is cleared under the same lock its other methods use.
            lock (this.symbols)
            {
                this.symbols.Clear();
            }
            lock (this.requests)
            {
                this.requests.Clear();
            }
            lock (this.syncRoot)
            {
                this.tickHistories.Clear();
                this.priceSteps.Clear();
            }
        }
    }
}
