/*
 * Drives the bridge's exports from both sides: each test opens the platform end with
 * Platform.Open, calls Connector's methods as the expert would, and waits with Platform.Await for
 * what the platform end should receive. Await by name gives the raw XML arguments, which are
 * decoded here with PipeConnection.FromXml and the expected types, while Await<T> gives a decoded
 * value and takes a predicate that picks one message. Calls in the other direction start with
 * Platform.Send, and the test then drains Connector's TryGet methods, each of which must hand an
 * item out once. Every test reports under its own symbol names and filters on them.
 */
using System;
using System.Linq;
using System.ServiceModel;
using System.Text;
using System.Threading;
using Xunit;

namespace Mt5Bridge.Tests
{
    /// <summary>The exports called as the expert calls them, the test as the platform.</summary>
    public class ExportTests
    {
        [Fact]
        public void InitializeStartsTheSessionAndDeinitializeStopsIt()
        {
            Platform.Open();
            var start = Platform.Await("Start");
            // Start's XML arguments are decoded one by one with the types string, string and
            // TimeSpan, index by index, and must equal the account, the broker name and a two-hour
            // shift.
            Assert.Equal(new object[] { "5551234", "AMP Global Ltd.", TimeSpan.FromHours(2) }, new[] { typeof(string), typeof(string), typeof(TimeSpan) }.Select((t, i) => PipeConnection.FromXml(start[i], t)));
            // The refused caller's Deinitialize leaves the session running.
            Assert.Equal(-1, Connector.Connect("5551234", "AMP Global Ltd.", 2));
            Connector.Disconnect(-1);
            // OnConnected and then OnDisconnected are awaited in the order they were notified.
            Connector.NotifyConnected();
            Platform.Await("OnConnected");
            Connector.NotifyDisconnected();
            Platform.Await("OnDisconnected");
            Platform.Close();

            // Initialized again at once, the session has one reconnect loop: one ping a second.
            Platform.Open();
            // At one ping a second, three seconds give 3 pings, or 4 when a ping falls on each
            // edge of the span; a second reconnect loop would push the count to about 6.
            Thread.Sleep(3000);
            Assert.InRange(Platform.Count("Ping"), 3, 4);
        }

        [Fact]
        public void RequestDataSendsWhatTheExpertStored()
        {
            Platform.Open();
            // Nothing is sent to the platform for these reports until RequestData asks for them at
            // the next step.
            Connector.ReportAccount(5551234, "Demo", true, true, true, true, true);
            Connector.ReportSymbol("J2", "Forex", 100000);
            Connector.ReportTrade("J2", 5551234, 72, 92, 1000, 1.1, 1, 0, -2, 5);
            Connector.ReportOrder("J2", 5551234, 92, 42, 2, 1, 1.1, 0, 0, 0, 0);
            // The single raw position has Ticket 52, which must come back as the PosNumID of the
            // OnPosition awaited below.
            Connector.ReportPositions("J2", new[] { new RawPosition { Ticket = 52, Account = 5551234, Quantity = 1 } }, 1);
            Platform.Send("RequestData");
            // The stored account number 5551234 comes back as the string Account of the only entry
            // in OnAccounts.
            Assert.Equal("5551234", Platform.Await<Mt5Account[]>("OnAccounts").Single().Account);
            Assert.Contains(Platform.Await<Mt5Symbol[]>("OnSymbols"), s => s.Symbol == "J2" && s.ContractSize == 100000);
            // Orders and trades sent in answer to RequestData carry IsHistory true, while the same
            // kinds of reports pushed without a request (see the next-but-two test) carry
            // IsHistory false.
            Platform.Await<Order>("OnOrder", o => o.IsHistory && o.OrderID == 92);
            Platform.Await<Trade>("OnTrade", t => t.IsHistory && t.TradeID == 72);
            Platform.Await<Position>("OnPosition", p => p.PosNumID == 52);
        }

        [Fact]
        public void TicksOfAKnownSymbolReachOnTickAndTheirHistoryOnTicks()
        {
            Platform.Open();
            // The quote at time 100 comes before J3 is known through ReportSymbol, so it must not
            // reach OnTick, as the check on "<Time>100<" below asserts.
            Connector.ReportQuote("J3", 100, 1.1, 1.2);
            Connector.ReportSymbol("J3", "Forex", 1);
            Connector.ReportTick("J3", 200, 5, 3, 4, 6, 1, 9);
            Connector.ReportQuote("J3", 300, 4, 6);
            var tick = Platform.Await<Tick>("OnTick", t => t.Symbol == "J3" && t.Time == 200);
            // ReportTick's arguments 5, 3, 4, 6 and 1 come back as Price, Size, BidPrice, AskPrice
            // and Side; a tick has Forex false, while the quote at time 300 has Forex true.
            Assert.Equal(new object[] { 5.0, 3L, 4.0, 6.0, 1, false }, new object[] { tick.Price, tick.Size, tick.BidPrice, tick.AskPrice, tick.Side, tick.Forex });
            Assert.True(Platform.Await<Tick>("OnTick", t => t.Symbol == "J3" && t.Time == 300).Forex);
            // Received is matched against the raw XML of OnTick's first argument, so the element
            // text itself is searched.
            Assert.False(Platform.Received("OnTick", a => a[0].Contains("<Time>100<")));

            // Both requests are sent before either reply is awaited, and each reply is then picked
            // out by the symbol in its first argument.
            Platform.Send("RequestTicks", "J3");
            Platform.Send("RequestTicks", "J3-unknown");
            var ticks = (byte[])PipeConnection.FromXml(Platform.Await("OnTicks", a => a[0].Contains(">J3<"))[1], typeof(byte[]));
            // The decoded buffer must start with an Int32 of 2 followed by a Double of 1.0 at byte
            // 4, and run past these 12 bytes.
            Assert.Equal(new object[] { 2, 1.0 }, new object[] { BitConverter.ToInt32(ticks, 0), BitConverter.ToDouble(ticks, 4) });
            Assert.True(ticks.Length > 12);
            // An unknown symbol is still answered, with a nil byte array that FromXml turns into
            // null.
            Assert.Null(PipeConnection.FromXml(Platform.Await("OnTicks", a => a[0].Contains(">J3-unknown<"))[1], typeof(byte[])));
        }

        [Fact]
        public void OrderBooksAndSecuritiesReachThePlatform()
        {
            Platform.Open();
            // J4book gets a real book from ReportDom and J4reset gets one from ReportDomReset;
            // J4nobook and J4empty get no book at all.
            Connector.ReportDom("J4book", new[] { 10.5, 10.0 }, new[] { -2L, 3L }, 2);
            Connector.ReportDomReset("J4reset", new[] { 1.0 }, new[] { 1L }, 1);
            Connector.ReportSecurity("J4book", 10, 10.5, 10.25, 7, 11, 9, 0.25, 1, 2, 0, 0, 50, 0, 0, 0, 0, 1, 100, 500, 1234);
            Connector.ReportSecurity("J4nobook", 20, 20.5, 20.25, 7, 21, 19, 0.25, 1, 2, 0, 0, 50, 0, 0, 0, 0, 1, 100, 500, 1234);
            Connector.ReportEmptySecurity("J4empty", 1.1, 1.2);

            // A book from ReportDom has Forex false, while one from ReportDomReset has Forex true.
            Assert.False(Platform.Await<DomSnapshot>("OnDom", d => d.Symbol == "J4book").Forex);
            Assert.True(Platform.Await<DomSnapshot>("OnDom", d => d.Symbol == "J4reset").Forex);
            var security = Platform.Await<Security>("OnSecurity", s => s.Symbol == "J4book");
            // Tracing the values through ReportSecurity's arguments: 10, 10.5, 10.25, 7, 11 and 9
            // become bid, ask, last, volume, high and low, and the last two, 500 and 1234, become
            // Margin and LastTime.
            Assert.Equal(new object[] { 10.0, 10.5, 10.25, 7L, 11.0, 9.0, 500.0, 1234L, false }, new object[] { security.BidPrice, security.AskPrice, security.LastPrice, security.Volume, security.HighPrice, security.LowPrice, security.Margin, security.LastTime, security.IsForex });
            // With no book reported for J4nobook, OnEmptyDom builds two levels from the security:
            // the ask 20.5 and the bid 20.0, each sized by the volume 7.
            var dom = Platform.Await<DomSnapshot>("OnEmptyDom", d => d.Symbol == "J4nobook");
            Assert.Equal(new[] { 20.5, 20.0 }, dom.Quotes.Select(q => q.Price));
            Assert.Equal(new[] { 7L, 7L }, dom.Quotes.Select(q => q.Size));
            Assert.True(Platform.Await<Security>("OnSecurity", s => s.Symbol == "J4empty").IsForex);
            // ReportEmptySecurity gives IsForex true, and both of its levels are sized 100000.
            Assert.Equal(new[] { 100000L, 100000L }, Platform.Await<DomSnapshot>("OnEmptyDom", d => d.Symbol == "J4empty").Quotes.Select(q => q.Size));
            // J4book had a real book, so it must never get a book built from its security.
            Assert.False(Platform.Received("OnEmptyDom", a => a[0].Contains(">J4book<")));
        }

        [Fact]
        public void TradesOrdersPositionsAndPortfolioReachThePlatform()
        {
            Platform.Open();
            // The commission argument -3 must come back as Comission 3.0, and the trade must be
            // pushed with IsHistory false.
            Connector.ReportTrade("J5", 5551234, 75, 95, 1000, 1.5, 2, 1, -3, 7);
            Connector.ReportOrder("J5", 5551234, 95, 45, 3, 2, 1.5, 0, 0, 0, 0);
            // The first report carries J5a with quantity 2 and J5b with quantity -1; the second
            // carries J5a alone, with quantity 3.
            Connector.ReportPositions("J5a,J5b", new[] { new RawPosition { Ticket = 1, Quantity = 2 }, new RawPosition { Ticket = 2, Quantity = -1 } }, 2);
            Connector.ReportPositions("J5a", new[] { new RawPosition { Ticket = 1, Quantity = 3 } }, 1);
            Connector.ReportPortfolio(5551234, "USD", 1000, 1100, 200, 900, 100);

            var trade = Platform.Await<Trade>("OnTrade", t => t.TradeID == 75);
            Assert.Equal(new object[] { 75L, 95L, "5551234", Trade.Sell, 1.5, 2.0, 3.0, 7.0, false }, new object[] { trade.TradeID, trade.OrderID, trade.Account, trade.Side, trade.Price, trade.Quantity, trade.Comission, trade.RealizedPnl, trade.IsHistory });
            var order = Platform.Await<Order>("OnOrder", o => o.OrderID == 95);
            Assert.Equal(new object[] { 95L, 45L, Order.Limit, Order.Sell, 2.0, 1.5 }, new object[] { order.OrderID, order.TransID, order.Type, order.Side, order.Quantity, order.Price });
            var positions = Platform.Await<Position[]>("OnPositions", p => p.Any(x => x.Symbol == "J5a" && x.Quantity == 3));
            // J5b is missing from the second report, so the OnPositions message holding J5a at 3
            // must carry J5b at quantity 0.
            Assert.Equal(0, positions.Single(p => p.Symbol == "J5b").Quantity);
            var portfolio = Platform.Await<Portfolio>("OnPortfolio");
            // Account and PortfolioID are both the account number as text; 1000, 200, 900 and 100
            // come back as Balance, UsedMargin, FreeMargin and UnrealizedPnl.
            Assert.Equal(new object[] { "5551234", "5551234", "USD", 1000.0, 200.0, 900.0, 100.0 }, new object[] { portfolio.Account, portfolio.PortfolioID, portfolio.Currency, portfolio.Balance, portfolio.UsedMargin, portfolio.FreeMargin, portfolio.UnrealizedPnl });
        }

        [Fact]
        public void SendTransComesOutOfGetSignalOnceAndTheReplyGoesBack()
        {
            Platform.Open();
            // The request goes from the platform end into the bridge, where the expert side must
            // pick it up through TryGetTradeRequest.
            Platform.Send("SendTrans", new TradeRequest { Cmd = 3, TransID = 77, OrderID = 9001, Account = "5551234", Symbol = "EURUSD", Price = 1.25, StopPrice = 1.5, Quantity = 0.5, Side = 1, Type = 1 });
            var signal = new StringBuilder();
            long transId = 0, status = 0, account = 0, ticket = 0, side = 0, type = 0;
            double price = 0, stopPrice = 0, quantity = 0;
            // Platform.Until must report true, that is, the request must come out of
            // TryGetTradeRequest within its span.
            Assert.True(Platform.Until(() => Connector.TryGetTradeRequest(signal, ref transId, ref status, ref account, ref price, ref stopPrice, ref quantity, ref ticket, ref side, ref type)));
            // Cmd 3 comes out as status, the string account "5551234" as the long 5551234, OrderID
            // 9001 as ticket, and the symbol is written into the StringBuilder.
            Assert.Equal(new object[] { "EURUSD", 77L, 3L, 5551234L, 1.25, 1.5, 0.5, 9001L, 1L, 1L }, new object[] { signal.ToString(), transId, status, account, price, stopPrice, quantity, ticket, side, type });
            // A second call finds nothing, so each request is handed out once.
            Assert.False(Connector.TryGetTradeRequest(signal, ref transId, ref status, ref account, ref price, ref stopPrice, ref quantity, ref ticket, ref side, ref type));

            // The expert reports the reply with the flag false, and it must reach OnTransReply
            // with Error true and the same order ID, transaction ID and message.
            Connector.ReportTransReply(9001, 77, false, "rejected");
            var reply = Platform.Await<TransReply>("OnTransReply");
            Assert.Equal(new object[] { 9001L, 77L, true, "rejected" }, new object[] { reply.OrderID, reply.TransID, reply.Error, reply.Msg });
        }

        [Fact]
        public void SubscribeComesOutOfNextOrderOnce()
        {
            Platform.Open();
            Platform.Send("Subscribe", new Subscription { Symbol = "ESZ5", Ticks = true, Level2 = true });
            var symbol = new StringBuilder();
            // security starts true so that its coming out false shows the export writes this flag
            // and does not leave it as it was.
            bool ticks = false, dom = false, security = true;
            Assert.True(Platform.Until(() => Connector.TryGetSubscription(symbol, ref ticks, ref dom, ref security)));
            // Ticks and Level2 come out as ticks and dom, and a subscription that did not ask for
            // the security gives security false.
            Assert.Equal(new object[] { "ESZ5", true, true, false }, new object[] { symbol.ToString(), ticks, dom, security });
            // As with trade requests, each subscription is handed out once.
            Assert.False(Connector.TryGetSubscription(symbol, ref ticks, ref dom, ref security));
        }

        [Fact]
        public void DataRequestingSessionsAndTheDayEndShift()
        {
            var slot = Connector.OpenSession("5551234", "AMP Global Ltd.");
            // A second session for the same account and broker is refused with -1 while the first
            // is still open.
            Assert.Equal(-1, Connector.OpenSession("5551234", "AMP Global Ltd."));
            // While the session for this broker is open, the day-end shift must be nonzero.
            Assert.NotEqual(0, Connector.GetTimeShift(false));
            Connector.CloseSession(slot);

            slot = Connector.OpenSession("5551234", "Other Broker");
            Assert.True(slot > 0);
            // For any other broker the shift is 0.
            Assert.Equal(0, Connector.GetTimeShift(false));
            Connector.CloseSession(slot);
        }
    }
}
