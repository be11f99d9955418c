/*
 * Holds a session's data behind three locks: the symbol map locks on itself, the command list
 * locks on itself, and syncRoot guards the tick histories together with the price steps. Ticks are
 * kept only for symbols whose price step was added first, and commands accumulate until
 * TakeCommands empties the list.
 */
using System.Collections.Generic;
using System.Linq;

namespace SelreNia.Quik
{
    /// <summary>
    /// Класс хранит данные обслуживаемые сервером
    /// </summary>
    internal sealed class QuikDataStorage
    {
        #region Private fields
        private readonly Dictionary<string, QuikSymbol> symbols = new Dictionary<string, QuikSymbol>();
        private readonly Dictionary<string, TickHistory> tickHistories = new Dictionary<string, TickHistory>();
        /// <summary>
        /// Keyed by SymbolId. The first step added for an id is kept.
        /// </summary>
        private readonly Dictionary<string, double> priceSteps = new Dictionary<string, double>();
        private readonly List<QuikCommand> commands = new List<QuikCommand>();
        private readonly object syncRoot = new object();
        #endregion

        #region Public method
        public void AddPriceStep(QuikSymbol symbol)
        {
            lock (syncRoot)
            {
                // A repeated call keeps the first step. An existing TickHistory keeps the step it
                // was created with in any case.
                if (!priceSteps.ContainsKey(symbol.SymbolId))
                {
                    priceSteps.Add(symbol.SymbolId, symbol.PriceStep);
                }
            }
        }

        public void SetSymbols(QuikSymbol[] items)
        {
            lock (symbols)
            {
                // The map is rebuilt from scratch on each call. If the array repeats an id, the
                // first item with that id is kept.
                symbols.Clear();
                foreach (var item in items)
                {
                    if (!symbols.ContainsKey(item.SymbolId))
                    {
                        symbols.Add(item.SymbolId, item);
                    }
                }
            }
        }

        public bool AddTick(QuikTick tick)
        {
            var added = false;

            lock (syncRoot)
            {
                // Example: with a step of 0.5 stored for an id that has no history, the first tick
                // creates a TickHistory(0.5) and is added to it. A tick for an id with neither a
                // history nor a step is dropped, and the method returns false.
                if (tickHistories.ContainsKey(tick.SymbolId))
                {
                    added = tickHistories[tick.SymbolId].Add(tick);
                }
                else if (priceSteps.ContainsKey(tick.SymbolId))
                {
                    tickHistories.Add(tick.SymbolId, new TickHistory(priceSteps[tick.SymbolId]));
                    added = tickHistories[tick.SymbolId].Add(tick);
                }
            }

            return added;
        }

        public void AddCommand(QuikCommand command)
        {
            lock (commands)
            {
                commands.Add(command);
            }
        }

        public List<QuikCommand> TakeCommands()
        {
            lock (commands)
            {
                // The copy and the clear happen under one lock, so no AddCommand can slip in
                // between them and be lost.
                var result = commands.ToList();
                commands.Clear();
                return result;
            }
        }

        public QuikSymbol[] GetSymbols()
        {
            lock (symbols)
            {
                return symbols.Values.ToArray();
            }
        }

        public QuikSymbol GetSymbol(string symbolId)
        {
            lock (symbols)
            {
                return symbols.ContainsKey(symbolId) ? symbols[symbolId] : null;
            }
        }

        public byte[] GetTicks(string symbolId)
        {
            lock (syncRoot)
            {
                // Returns null when no tick has been stored for the id.
                return tickHistories.ContainsKey(symbolId) ? tickHistories[symbolId].ToBytes() : null;
            }
        }

        public void Clear()
        {
            // The three locks are taken one after another and not together, so a concurrent reader
            // can see the symbols cleared while the tick data is still present.
            lock (symbols)
            {
                symbols.Clear();
            }
            lock (commands)
            {
                commands.Clear();
            }
            lock (syncRoot)
            {
                tickHistories.Clear();
                priceSteps.Clear();
            }
        }
        #endregion
    }
}
