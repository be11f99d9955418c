/*
 * Tests the bridge's in-memory parts, the delta tick encoder and the state store, and then drives
 * the Connector's report exports through the shared Platform pipe host, reading back what the
 * bridge forwards. Platform.Open opens the one shared session only if none is open, and it clears
 * the recorded calls only then. The queue therefore still holds earlier tests' calls, so each
 * report test uses its own symbols or order IDs and awaits with a predicate on them.
 */
using System;
using System.Linq;
using Xunit;

namespace Mt5Bridge.Tests
{
    /// <summary>The rules of the encoder, the store and the exports.</summary>
    public class RuleTests
    {
        /// <summary>
        /// Builds a tick on symbol X in the encoder's field order: bid, size, ask, price, open
        /// interest, then side. Time is cast to long, so any fraction is dropped.
        /// </summary>
        static Tick Tick(double time, double bid, long size, double ask, double price, long openInt, int side)
        {
            return new Tick { Symbol = "X", Time = (long)time, BidPrice = bid, Size = size, AskPrice = ask, Price = price, OpenInt = openInt, Side = side };
        }

        [Fact]
        public void DeltaEncoderWritesTheFirstTickInFullThenOnlyWhatChanged()
        {
            var encoder = new DeltaEncoder(1);
            Assert.True(encoder.Encode(Tick(1, 63, 64, -1, -65, 5, 0)));
            Assert.True(encoder.Encode(Tick(2, 63, 65, -1, -65, 5, 1)));
            // Time 1 is older than the last accepted tick, so Encode returns false; the next tick
            // equals the last accepted one and still returns true.
            Assert.False(encoder.Encode(Tick(1, 63, 65, -1, -65, 5, 1)));
            Assert.True(encoder.Encode(Tick(2, 63, 65, -1, -65, 5, 1)));

            var expected = new byte[] { 2, 0, 0, 0 }.Concat(BitConverter.GetBytes(1.0))
                // all flags but Reserved; time 10000, bid 63, size 64, ask -1, price -65, open interest 5, "B"
                .Concat(new byte[] { 0xBF, 0x90, 0xCE, 0x00, 0x3F, 0xC0, 0x00, 0x7F, 0xBF, 0x7F, 0x05, 1, (byte)'B' })
                // time +10000, size 65 in full, "S"
                .Concat(new byte[] { 0x85, 0x90, 0xCE, 0x00, 0xC1, 0x00, 1, (byte)'S' })
                // the older tick wrote nothing; the repeated one only its flags
                .Concat(new byte[] { 0x00 });
            Assert.Equal(expected, encoder.GetBytes());
        }

        [Fact]
        public void DeltaEncoderWithoutAContractSizeEncodesNothing()
        {
            var encoder = new DeltaEncoder(0);
            // With a zero contract size, Encode refuses the tick and GetBytes gives null rather
            // than a header.
            Assert.False(encoder.Encode(Tick(1, 1, 1, 1, 1, 1, 0)));
            Assert.Null(encoder.GetBytes());
        }

        [Fact]
        public void StateStoreKeepsTheFirstAccountAndSymbol()
        {
            var store = new StateStore();
            store.AddAccount(new Mt5Account { Account = "1", Classes = "first" });
            store.AddAccount(new Mt5Account { Account = "1", Classes = "second" });
            store.AddSymbol(new Mt5Symbol { Symbol = "S", Class = "first", ContractSize = 10 });
            store.AddSymbol(new Mt5Symbol { Symbol = "S", Class = "second", ContractSize = 20 });
            // Symbol X was never added, so its tick is refused; S was added, so its tick is
            // stored.
            Assert.False(store.AddTick(Tick(1, 1, 1, 1, 1, 1, 0)));
            Assert.True(store.AddTick(new Tick { Symbol = "S", Time = 1 }));

            // Duplicate keys keep the first entry: Classes and Class stay "first", and the
            // contract size read back at offset 4 is 10, not 20.
            Assert.Equal("first", store.GetAccounts().Single().Classes);
            Assert.Equal("first", store.GetSymbols().Single().Class);
            Assert.Equal(10.0, BitConverter.ToDouble(store.GetTicks("S"), 4));
            Assert.Null(store.GetTicks("X"));
        }

        [Fact]
        public void StateStoreKeepsTheLastTradeOrderAndPositionAndQueuesInOrder()
        {
            var store = new StateStore();
            store.AddTrade(new Trade { TradeID = 1, Price = 1 });
            store.AddTrade(new Trade { TradeID = 1, Price = 2 });
            store.AddOrder(new Order { OrderID = 1, Price = 1 });
            store.AddOrder(new Order { OrderID = 1, Price = 2 });
            store.AddPosition(new Position { Symbol = "S", PosNumID = 1 });
            store.AddPosition(new Position { Symbol = "S", PosNumID = 2 });
            store.AddTradeRequest(new TradeRequest { TransID = 1 });
            store.AddTradeRequest(new TradeRequest { TransID = 2 });

            // Here the later entry wins: trades sharing an ID, orders sharing an ID and two
            // positions on one symbol each leave one entry, which holds the second values.
            Assert.Equal(2, store.GetTrades().Single().Price);
            Assert.Equal(2, store.GetOrders().Single().Price);
            Assert.Equal(2, store.GetPositions().Single().PosNumID);
            // Trade requests pop first in, first out, and an empty queue pops null, as does the
            // subscription queue that nothing fed.
            Assert.Equal(new long[] { 1, 2 }, new[] { store.PopTradeRequest().TransID, store.PopTradeRequest().TransID });
            Assert.Null(store.PopTradeRequest());
            Assert.Null(store.PopSubscription());
        }

        [Fact]
        public void OrderTypeAndSideFollowTheMqlOrderType()
        {
            Platform.Open();
            // MQL types 0 to 7 go out as order IDs 100 to 107 on the session's account, with
            // prices 10 and 9, so each order can be awaited by its ID.
            for (var mqlType = 0; mqlType < 8; mqlType++)
                Connector.ReportOrder("R", 5551234, 100 + mqlType, 0, mqlType, 1, 10, 9, 0, 0, 0);

            var orders = Enumerable.Range(0, 8).Select(i => Platform.Await<Order>("OnOrder", o => o.OrderID == 100 + i)).ToList();
            // Each pair of MQL types maps to one Type, and within a pair the even type gives Side
            // 0 and the odd one Side 1: MQL type 5 gives Type 2, Side 1.
            Assert.Equal(new[] { 0, 0, 1, 1, 2, 2, 3, 3 }, orders.Select(o => o.Type));
            Assert.Equal(new[] { 0, 1, 0, 1, 0, 1, 0, 1 }, orders.Select(o => o.Side));
            // Stop and stop-limit orders carry the trigger in StopPrice and the stop-limit price in Price.
            Assert.Equal(new[] { 10.0, 10, 10, 10, 9, 9, 9, 9 }, orders.Select(o => o.Price));
            Assert.Equal(new[] { 0.0, 0, 0, 0, 10, 10, 10, 10 }, orders.Select(o => o.StopPrice));
        }

        [Fact]
        public void OrderBookSidesFollowTheSignOfTheSize()
        {
            Platform.Open();
            // Sizes -3, 0 and 4 make two asks and a bid, and the forwarded sizes lose their sign:
            // -3 arrives as 3.
            Connector.ReportDom("Rbook", new[] { 3.0, 2.0, 1.0 }, new[] { -3L, 0L, 4L }, 3);
            Connector.ReportDom("Rnone", new double[0], new long[0], 0);
            Connector.ReportDomReset("Rreset", new double[0], new long[0], 0);
            Connector.ReportEmptySecurity("Rnone", 1, 2);

            var dom = Platform.Await<DomSnapshot>("OnDom", d => d.Symbol == "Rbook");
            Assert.Equal(new[] { DomLevel.SideAsk, DomLevel.SideAsk, DomLevel.SideBid }, dom.Quotes.Select(q => q.Side));
            Assert.Equal(new[] { 3L, 0, 4 }, dom.Quotes.Select(q => q.Size));
            Assert.Empty(Platform.Await<DomSnapshot>("OnDom", d => d.Symbol == "Rreset").Quotes);
            // An empty book is not sent and does not count as the symbol's own.
            Platform.Await("OnEmptyDom", a => a[0].Contains(">Rnone<"));
            Assert.False(Platform.Received("OnDom", a => a[0].Contains(">Rnone<")));
        }

        [Fact]
        public void APositionLeftOutOfAReportIsClearedAndAnEntryWithoutSymbolSkipped()
        {
            Platform.Open();
            Connector.ReportPositions("Ra", new[] { new RawPosition { Ticket = 1, Account = 7, Quantity = 2, Price = 5, Profit = 3 } }, 1);
            // The comma-separated symbols give the first entry, ticket 9, an empty symbol and the
            // second, ticket 2, the symbol Rb; Ra is absent from this report.
            Connector.ReportPositions(",Rb", new[] { new RawPosition { Ticket = 9 }, new RawPosition { Ticket = 2, Quantity = 1 } }, 2);

            var report = Platform.Await<Position[]>("OnPositions", p => p.Any(x => x.Symbol == "Rb"));
            var cleared = report.Single(p => p.Symbol == "Ra");
            // The dropped Ra position comes back zeroed in quantity, average price and unrealized
            // PnL, keeping its ticket as both IDs and its account as text.
            Assert.Equal(new object[] { "1", 1L, "7", 0.0, 0.0, 0.0 }, new object[] { cleared.PositionID, cleared.PosNumID, cleared.Account, cleared.Quantity, cleared.AvgPrice, cleared.UnrealizedPnl });
            Assert.DoesNotContain(report, p => p.PosNumID == 9);
        }
    }
}
