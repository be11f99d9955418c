using System;
using System.IO;
using System.Linq;
using System.ServiceModel;
using Quik.Models;
using Xunit;

namespace SelreNiaQuik.Lua.Tests
{
    /// <summary>The plug-in through its luaopen export on a real Lua state; the events fired are sample.lua's.</summary>
    public class PluginTests
    {
        [Fact]
        public void LoadConnectsWithTheTerminalsFolderAndStopEndsMain()
        {
            // Uses the Lua 5.3 binding; Start carries the folder given to the Terminal
            // constructor.
            using (var session = new Session(lua53: true))
            {
                Assert.Equal("/opt/quik", Platform.Received<string>("Start").Single());
                // Runs both callbacks on this thread; each becomes one platform call, so
                // OnConnected arrives a second time.
                session.Terminal.Run("OnDisconnected() OnConnected()");
                Platform.Await("OnConnected", 2);
                // Operations leaves out pings, so the list holds exactly the session's own calls
                // in arrival order.
                Assert.Equal(new[] { "Start", "OnConnected", "OnDisconnected", "OnConnected" }, Platform.Operations);
            }
            // Dispose has called OnStop and waited for main to return.
            Platform.Await("Stop");
        }

        [Fact]
        public void RequestDataSendsTheTerminalsTables()
        {
            using (var session = new Session())
            {
                // Drops Start and OnConnected so the list below holds only what RequestData sent.
                Platform.Clear();
                session.RequestData();
                Assert.Equal(new[] { "OnSymbols", "OnAccounts", "OnTrade", "OnTrade", "OnOrder", "OnOrder", "OnOrder", "OnOrder", "OnOrder", "OnPortfolio", "OnPosition", "OnPortfolio", "OnPortfolio", "OnPosition", "OnPosition", "OnRequestDataFinish" }, Platform.Operations);
                // Symbol IDs are the code and the class joined by an underscore.
                Assert.Equal(new[] { "SHRA_TQBR", "SHRB_TQBR", "FUTZ5_SPBFUT" }, Platform.Received<SymbolInfo[]>("OnSymbols").Single().Select(s => s.SymbolId));
                // The futures account is its own portfolio; 10003's portfolio is of client type 10.
                Assert.Equal(new[] { "10001|10002|", "SPBFUT00K21" }, Platform.Received<AccountInfo[]>("OnAccounts").Single().Select(a => a.ClientCodes));
                Assert.Equal(new[] { "SPBFUT00K21", "10001_0_SUR", "10001_2_SUR" }, Platform.Received<Portfolio>("OnPortfolio").Select(p => p.PortfolioId));
                Assert.All(Platform.Received<Portfolio>("OnPortfolio"), p => Assert.Equal("RUR", p.Currency));
                // Long 3 from 81520, valued at the bid 81600, step 1 worth 1.
                Assert.Equal(new double?[] { 240, null, null }, Platform.Received<Position>("OnPosition").Select(p => p.UnrealizedPnl));
            }
        }

        [Fact]
        public void TicksOfRegisteredSymbolsReachOnTickAndTheirHistory()
        {
            using (var session = new Session(lua53: true))
            {
                session.RequestData();
                Platform.Send("RegisterTicks", "SHRA_TQBR");
                Platform.Send("RegisterSecurity", "SHRA_TQBR");
                // OnSecurity answers the later request, and main handles requests in order, so
                // RegisterTicks is done by then.
                Platform.Await("OnSecurity");
                // Three events fire, but only two OnTick calls are awaited and checked.
                session.Terminal.Run("fire(2) fire(3) fire(4)");
                Platform.Await("OnTick", 2);
                var ticks = Platform.Received<MarketTick>("OnTick");
                Assert.Equal(new[] { "SHRA_TQBR", "SHRA_TQBR" }, ticks.Select(t => t.SymbolId));
                // 6120040 ticks of 100 ns add 0.612004 seconds to the whole-second time.
                Assert.Equal(new DateTime(2025, 11, 18, 10, 15, 30).AddTicks(6120040), ticks[1].Time);

                Platform.Send("RequestTicks", "SHRA_TQBR");
                Platform.Await("OnTicks");
                // Rebuilds the expected history by encoding the received ticks in arrival order
                // with TickEncoder(0.01); the second argument of OnTicks must match it byte for
                // byte.
                var history = new TickEncoder(0.01);
                Array.ForEach(ticks, t => history.AppendTick(t));
                Assert.Equal(history.GetBytes(), PipeConnection.FromXml(Platform.Arguments("OnTicks")[1], typeof(byte[])));
            }
        }

        [Fact]
        public void RegisterQuotesSubscribesAndOnQuoteSendsBidsThenOffers()
        {
            using (var session = new Session())
            {
                // Replaces the terminal's subscribe function with one that records its class and
                // code and returns true.
                session.Terminal.Run("function Subscribe_Level_II_Quotes(class, code) subscribed = class .. ' ' .. code return true end");
                session.RequestData();
                Platform.Send("RegisterQuotes", "SHRA_TQBR");
                Platform.Send("RegisterSecurity", "SHRA_TQBR");
                Platform.Await("OnSecurity");
                // The class comes before the code: SHRA_TQBR is split at the underscore.
                Assert.Equal("TQBR SHRA", session.Terminal.Run("return subscribed"));

                // SHRB's quote is dropped: the platform did not register it.
                session.Terminal.Run("fire(6) fire(5) fire(5)");
                Platform.Await("OnDom", 2);
                foreach (var book in Platform.Received<DomData>("OnDom"))
                {
                    Assert.Equal("SHRA_TQBR", book.SymbolId);
                    // Bids come first with side 0 and offers after with side 1, each in ascending
                    // price.
                    Assert.Equal(new[] { (271.0, 300, 0), (271.05, 40, 0), (271.1, 120, 0), (271.2, 75, 1), (271.25, 210, 1) }, book.Quotes.Select(q => (q.Price, q.Size, q.Side)));
                }
            }
        }

        [Fact]
        public void RegisterSecuritySendsItsParametersAndRevaluesItsPositions()
        {
            using (var session = new Session())
            {
                session.RequestData();
                // Clears after RequestData so only the registration's calls and the OnParam update
                // remain.
                Platform.Clear();
                Platform.Send("RegisterSecurity", "FUTZ5_SPBFUT");
                Platform.Await("OnSecurity");
                // Raises the bid and fires OnParam, which resends the security after revaluing its
                // position.
                session.Terminal.Run("params.SPBFUT.FUTZ5.BID = 81700 OnParam('SPBFUT', 'FUTZ5')");
                Platform.Await("OnSecurity", 2);
                Assert.Equal(new[] { "OnPosition", "OnSecurity", "OnPosition", "OnSecurity" }, Platform.Operations);
                Assert.Equal(new[] { (81600.0, 81610.0, 9850.3, 84000.0), (81700, 81610, 9850.3, 84000) }, Platform.Received<SecurityInfo>("OnSecurity").Select(s => (s.BidPrice, s.AskPrice, s.BuyGo, s.PriceMax)));
                // The position is revalued at the new bid: (81700 − 81520) × 3 = 540, after 240 at
                // 81600.
                Assert.Equal(new double?[] { 240, 540 }, Platform.Received<Position>("OnPosition").Select(p => p.UnrealizedPnl));
            }
        }

        [Fact]
        public void TerminalCallbacksReachThePlatformAndAFlatPositionLeavesItsBucket()
        {
            using (var session = new Session(lua53: true))
            {
                session.RequestData();
                // Registering SHRA lets the OnParam of event 18 produce an OnSecurity.
                Platform.Send("RegisterSecurity", "SHRA_TQBR");
                Platform.Await("OnSecurity");
                Platform.Clear();
                // 8-16: OnTrade to OnFuturesClientHolding (11, 12: an executed transaction and a rejected
                // one); 17: a holding whose getParamEx fails, logged; 18: OnParam for SHRA, sold out by 14.
                session.Terminal.Run("for i = 8, 18 do fire(i) end");
                Platform.Await("OnSecurity");
                // The last OnSecurity has no OnPosition before it, unlike a revaluation: the SHRA
                // position went flat and left its bucket, so there is nothing to revalue.
                Assert.Equal(new[] { "OnTrade", "OnOrder", "OnOrder", "OnTransReply", "OnTransReply", "OnPortfolio", "OnPosition", "OnPortfolio", "OnPosition", "OnSecurity" }, Platform.Operations);
                // A trade fired after RequestData is not marked as history.
                Assert.Equal((2935213901, false), Platform.Received<Trade>("OnTrade").Select(t => (t.TradeId, t.IsHistory)).Single());
                Assert.Equal(new[] { (103L, 2935214000L, false, "Order 2935214000 registered"), (104, 0, true, "Not enough funds") },
                             Platform.Received<TransReply>("OnTransReply").Select(r => (r.TransId, r.OrderId, r.ServerError, r.ServerMsg)));
                Assert.Equal(new[] { ("SHRA", 0), ("FUTZ5", 0) }, Platform.Received<Position>("OnPosition").Select(p => (p.Symbol, p.Quantity)));
            }
        }

        [Fact]
        public void SendTransHandsTheTerminalItsTransaction()
        {
            using (var session = new Session(lua53: true))
            {
                foreach (var name in new[] { "quik-order-market-futures-buy", "quik-stop-take-profit" })
                    Platform.Send("SendTrans", PipeConnection.FromXml(File.ReadAllText(Platform.Stubs($"Platform/samples/{name}.xml")), typeof(QuikTransaction)));
                // Main runs requests in order: the transactions are sent when the data is.
                session.RequestData();
                // sample.lua keeps each transaction table in sent, so two entries mean both
                // transactions reached the terminal.
                Assert.Equal("2", session.Terminal.Run("return #sent"));
                Assert.Equal("84000", session.Terminal.Run("return sent[1].PRICE"));
                // The quotes and the backslash in the client code reach the Lua string unchanged.
                Assert.Equal("10001 \"A\\B\"", session.Terminal.Run("return sent[2].CLIENT_CODE"));
            }
        }
    }
}
