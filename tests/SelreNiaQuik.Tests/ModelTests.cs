/*
 * Checks two model behaviours with fixed numbers. Position.Revalue and RevalueManual turn a held
 * quantity and a quote into unrealized profit, giving null when a needed input is zero.
 * TickEncoder turns a series of ticks into a byte stream behind a 12-byte header. QuikDataCache
 * stores a symbol's price step and uses it when it encodes that symbol's ticks. The helpers fix
 * every value except the ones a case varies, so each expected number can be traced by hand.
 */
using System;
using System.Linq;
using Quik.Models;
using Xunit;

namespace SelreNiaQuik.Tests
{
    public class ModelTests
    {
        /// <summary>
        /// The average price is always 100, so a stock's profit is the price move from 100 times
        /// the quantity; the futures flag switches to counting price steps.
        /// </summary>
        static Position Held(int quantity, bool futures) => new Position { Quantity = quantity, AvgPrice = 100, FutPosition = futures };

        /// <summary>
        /// The futures cases below only add up with 0.5 in AuxiliaryValue2 as the price step and 2
        /// in AuxiliaryValue1 as the step's cost.
        /// </summary>
        static SecurityInfo Quote(double bid, double ask, double last = 0) =>
            new SecurityInfo { BidPrice = bid, AskPrice = ask, LastPrice = last, AuxiliaryValue2 = 0.5, AuxiliaryValue1 = 2 };

        [Fact]
        public void RevalueGivesProfitOfLongAndShortStocksAndFutures()
        {
            // A long is valued at the bid, a short at the ask; futures count price steps times the step's cost.
            var position = Held(10, false);
            // Ten held long are valued at the bid of 104: (104 − 100) × 10 = 40.
            position.Revalue(Quote(104, 106));
            Assert.Equal(40, position.UnrealizedPnl);
            position = Held(-10, false);
            // A short of ten is valued at the ask of 106: (106 − 100) × −10 = −60.
            position.Revalue(Quote(104, 106));
            Assert.Equal(-60, position.UnrealizedPnl);
            position = Held(2, true);
            // (105 − 100) / 0.5 = 10 steps, × 2 per step × 2 contracts = 40.
            position.Revalue(Quote(105, 106));
            Assert.Equal(40, position.UnrealizedPnl);
            position = Held(-2, true);
            // RevalueManual takes bid, ask, last, step and step cost directly; the short is valued
            // at the ask: (106 − 100) / 0.5 = 12 steps × 2 × −2 = −48.
            position.RevalueManual(104, 106, 0, 0.5, 2);
            Assert.Equal(-48, position.UnrealizedPnl);
        }

        [Fact]
        public void RevalueFallsBackToLastAndGivesNullWithoutAvgPriceOrStep()
        {
            var position = Held(10, false);
            // With no bid or ask, the last price of 103 is used: (103 − 100) × 10 = 30.
            position.Revalue(Quote(0, 0, 103));
            Assert.Equal(30, position.UnrealizedPnl);
            // A zero step gives null even for this stock position, and it replaces the 30 set just
            // before.
            position.RevalueManual(104, 106, 0, 0, 2);
            Assert.Null(position.UnrealizedPnl);
            // AvgPrice stays at its default of 0, so there is no cost to measure the profit from.
            position = new Position { Quantity = 10 };
            position.Revalue(Quote(104, 106));
            Assert.Null(position.UnrealizedPnl);
        }

        /// <summary>
        /// Time is given in raw DateTime ticks. Size and OpenInterest are the same in every tick,
        /// so only time, price and side change between calls.
        /// </summary>
        static MarketTick Tick(long time, double price, int side = 0) =>
            new MarketTick { Time = new DateTime(time), Price = price, Size = 3, OpenInterest = 64, Side = side };

        /// <summary>
        /// A 4-byte int 2 followed by the 8-byte tick size, 12 bytes in all, which is why the cache
        /// test compares only the first 12 bytes.
        /// </summary>
        static byte[] Header(double tickSize) => BitConverter.GetBytes(2).Concat(BitConverter.GetBytes(tickSize)).ToArray();

        [Fact]
        public void TickEncoderWritesOnlyChangedFieldsAndRefusesOlderTicks()
        {
            var encoder = new TickEncoder(0.05);
            // First tick: every nonzero field and the side; 100 and 64 need a second byte for the sign bit.
            Assert.True(encoder.AppendTick(Tick(100, 101.25)));
            var first = Header(0.05).Concat(new byte[] { 0xA7, 0xE4, 0x00, 0xE9, 0x0F, 0x03, 0xC0, 0x00, 0x01, (byte)'B' }).ToArray();
            Assert.Equal(first, encoder.GetBytes());

            // Only the time moved, then only the price (down a step) and the side.
            Assert.True(encoder.AppendTick(Tick(110, 101.25)));
            // 101.25 to 101.20 is one 0.05 step down, and side 1 replaces side 0.
            Assert.True(encoder.AppendTick(Tick(110, 101.20, 1)));
            var all = first.Concat(new byte[] { 0x01, 0x0A, 0x82, 0x7F, 0x01, (byte)'S' }).ToArray();
            Assert.Equal(all, encoder.GetBytes());

            // Time 105 comes before the last accepted time of 110, so the tick is refused and the
            // stream stays byte for byte the same.
            Assert.False(encoder.AppendTick(Tick(105, 101.25)));
            Assert.Equal(all, encoder.GetBytes());
        }

        [Fact]
        public void TickEncoderWithZeroTickSizeEncodesNothing()
        {
            var encoder = new TickEncoder(0);
            // With a zero tick size nothing is appended, and GetBytes returns null rather than a
            // bare header.
            Assert.False(encoder.AppendTick(Tick(100, 101.25)));
            Assert.Null(encoder.GetBytes());
        }

        [Fact]
        public void DataCacheKeepsTheFirstPriceStepOfASymbol()
        {
            var cache = new QuikDataCache();
            cache.StorePriceStep(new SymbolInfo { SymbolId = "SBER_TQBR", PriceStep = 0.05 });
            // A second step for the same symbol is ignored and does not overwrite 0.05.
            cache.StorePriceStep(new SymbolInfo { SymbolId = "SBER_TQBR", PriceStep = 0.01 });
            var tick = Tick(100, 101.25);
            tick.SymbolId = "SBER_TQBR";
            Assert.True(cache.ApplyTick(tick));
            // The header written for this symbol carries 0.05, which shows the first stored step
            // is the one in use.
            Assert.Equal(Header(0.05), cache.GetSerializedTicks("SBER_TQBR").Take(12));
        }
    }
}
