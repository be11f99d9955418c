/*
 * Tests TradeClient end to end through a named pipe. The static Platform class hosts the other end
 * of that pipe, records each operation and its XML arguments, and can send operations back to the
 * client. Each test first calls Platform.Reset, which waits for the previous client to leave and
 * then clears the record. Most tests then go through Connected, which runs the test body only
 * after the Start/OnConnected handshake and always disconnects at the end. The cases cover
 * retrying until the platform appears, which pushes are forwarded, how platform calls become
 * queued requests, sending encoded ticks, and the registration rules.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using Quik.Models;
using Xunit;

// Every TradeClient talks to the one pipe name, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SelreNiaQuik.Tests
{
    /// <summary>
    /// The platform's end of the pipe, recording every call the plug-in makes. One host serves
    /// every test: a disposed PipeHost keeps its pending accept under Mono and would take the
    /// next connection. While IsDown, it drops each connection as a missing platform would.
    /// </summary>
    static class Platform
    {
        /// <summary>
        /// Filled from the pipe's threads and read by the test thread; a concurrent queue keeps the
        /// order in which calls arrived.
        /// </summary>
        public static readonly ConcurrentQueue<(string Operation, string[] Arguments)> Calls = new ConcurrentQueue<(string, string[])>();
        public static bool IsDown;
        /// <summary>
        /// Every call except Ping gets a null reply. Ping gets an XML true, so a client pinging a
        /// host that is down sees a closed connection instead.
        /// </summary>
        static readonly PipeHost Host = new PipeHost("net.pipe://localhost/SelreNiaPipeQuik", (connection, operation, arguments, isOneWay) =>
        {
            if (IsDown)
            {
                connection.Close();
                return null;
            }
            Calls.Enqueue((operation, arguments));
            return operation == "Ping" ? PipeConnection.ToXml(true) : null;
        });

        /// <summary>Waits for the last test's client to go, then forgets its calls.</summary>
        public static void Reset(bool isDown = false)
        {
            // The wait comes before the queue is drained, so calls made by the old client while it
            // disconnects cannot leak into the next test.
            TradeClientTests.WaitFor(() => Host.Client == null);
            IsDown = isDown;
            while (Calls.TryDequeue(out _)) { }
        }

        /// <summary>The calls but the pings, by operation name.</summary>
        public static string[] Operations => Calls.Select(c => c.Operation).Where(o => o != "Ping").ToArray();

        /// <summary>
        /// Uses the latest call of that operation and throws if there was none.
        /// </summary>
        public static string[] Arguments(string operation) => Calls.Last(c => c.Operation == operation).Arguments;

        /// <summary>
        /// Sends an operation to the connected client, with each argument serialized by
        /// PipeConnection.ToXml. It needs a client to be connected.
        /// </summary>
        public static void Send(string operation, params object[] arguments) =>
            Host.Client.Call(operation, true, arguments.Select(a => PipeConnection.ToXml(a)).ToArray());

        public static bool HasClient => Host.Client != null;
    }

    public class TradeClientTests
    {
        static readonly SymbolInfo Sber = new SymbolInfo { SymbolId = "SBER_TQBR", Code = "SBER", ClassCode = "TQBR", PriceStep = 0.01 };

        /// <summary>
        /// Polls every 10 ms for up to 8 s, then checks once more, so a condition met at the last
        /// moment still passes and anything else fails with "timed out".
        /// </summary>
        internal static void WaitFor(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!condition() && watch.ElapsedMilliseconds < 8000)
                Thread.Sleep(10);
            Assert.True(condition(), "timed out");
        }

        /// <summary>
        /// Disconnecting in finally matters even when the test fails: otherwise the next Reset
        /// would wait for Host.Client to clear and time out.
        /// </summary>
        static void Connected(Action<TradeClient> test)
        {
            Platform.Reset();
            var client = new TradeClient();
            try
            {
                client.Connect(@"C:\QUIK", true);
                WaitFor(() => Platform.Operations.Contains("OnConnected"));
                test(client);
            }
            finally
            {
                client.Disconnect();
            }
        }

        /// <summary>
        /// Requests come in over the pipe over time, so the batches from repeated polls are
        /// collected; the result can hold more than count.
        /// </summary>
        static List<QuikEvent> TakeRequests(TradeClient client, int count)
        {
            var requests = new List<QuikEvent>();
            WaitFor(() => { requests.AddRange(client.TakePendingRequests()); return requests.Count >= count; });
            return requests;
        }

        [Fact]
        public void ConnectReachesPlatformStartedLaterAndDisconnectStopsAndClears()
        {
            // While the host is down it closes every connection without recording it, so the
            // client's first attempts leave no trace.
            Platform.Reset(isDown: true);
            var client = new TradeClient();
            client.Connect(@"C:\QUIK", true);
            // The first attempt finds no platform; the ping loop retries.
            Thread.Sleep(300);
            Platform.IsDown = false;
            try
            {
                WaitFor(() => Platform.Operations.Contains("OnConnected"));
                // The earlier pings were dropped unrecorded, so the first recorded call is the
                // ping that found the platform up.
                Assert.Equal("Ping", Platform.Calls.First().Operation);
                Assert.Equal(new[] { "Start", "OnConnected" }, Platform.Operations);
                // Start's only argument is the install path passed to Connect, serialized as an
                // XML string.
                Assert.Equal(@"C:\QUIK", PipeConnection.FromXml(Platform.Arguments("Start")[0], typeof(string)));

                client.PushSymbols(new[] { Sber });
                client.RegisterTicks(Sber.SymbolId);
                client.RequestData();
            }
            finally
            {
                client.Disconnect();
            }

            // Disconnect sends Stop, and after it the symbol list, registrations and pending
            // requests are all empty, even though each was filled just before.
            WaitFor(() => Platform.Operations.Contains("Stop"));
            Assert.Null(client.FindSymbol(Sber.SymbolId));
            Assert.False(client.IsTicksRegistered(Sber.SymbolId));
            Assert.Empty(client.TakePendingRequests());

            // Connected again at once, the client has one ping loop: one ping a second.
            Platform.Reset();
            client.Connect(@"C:\QUIK", true);
            WaitFor(() => Platform.Operations.Contains("OnConnected"));
            Thread.Sleep(3000);
            client.Disconnect();
            // Over 3 seconds at one ping a second this gives 3 pings, or 4 with the ping near
            // connect. A second ping loop left over from the first connection would give about
            // twice as many.
            Assert.InRange(Platform.Calls.Count(c => c.Operation == "Ping"), 3, 4);
        }

        [Fact]
        public void ConnectWithEmptyPathStartsNothing()
        {
            Platform.Reset();
            var client = new TradeClient();
            client.Connect("", true);
            Thread.Sleep(300);
            // An empty path makes Connect skip the pipe entirely: the host never gets a client and
            // records nothing.
            Assert.False(Platform.HasClient);
            Assert.Empty(Platform.Calls);
        }

        [Fact]
        public void PushesArriveAndMarketDataOnlyForRegisteredSymbols()
        {
            Connected(client =>
            {
                var tick = new MarketTick { SymbolId = Sber.SymbolId, Time = new DateTime(2024, 1, 1), Price = 250.5, Size = 3 };
                var dom = new DomData { SymbolId = Sber.SymbolId, Quotes = { new QuoteLevel { Price = 250.4, Size = 10, Side = 0 } } };
                var security = new SecurityInfo { SymbolId = Sber.SymbolId, BidPrice = 250.4 };
                client.PushSymbols(new[] { Sber });
                // These first pushes come before any registration, so none of them may reach the
                // platform. The expected list below has only one OnTick, OnDom and OnSecurity, and
                // those come from the second round.
                client.PushTick(tick);
                client.PushDom(dom);
                client.PushSecurity(security);

                // Registration can come from the platform's side; the client updates its
                // IsXRegistered state from these calls.
                Platform.Send("RegisterTicks", Sber.SymbolId);
                Platform.Send("RegisterQuotes", Sber.SymbolId);
                Platform.Send("RegisterSecurity", Sber.SymbolId);
                WaitFor(() => client.IsTicksRegistered(Sber.SymbolId) && client.IsQuotesRegistered(Sber.SymbolId) && client.IsSecurityRegistered(Sber.SymbolId));
                client.PushTick(tick);
                client.PushDom(dom);
                client.PushSecurity(security);
                client.PushAccounts(new[] { new AccountInfo { AccountId = "L01" } });
                client.PushTrade(new Trade { TradeId = 7 });
                client.PushOrder(new Order { OrderId = 8 });
                client.PushStopOrder(new Order { OrderId = 9 });
                client.PushPosition(new Position { PositionId = "SBER_L01" });
                client.PushPortfolio(new Portfolio { PortfolioId = "L01" });
                client.PushTransReply(new TransReply { TransId = 5 });
                client.NotifyRequestDataFinish();

                WaitFor(() => Platform.Operations.Contains("OnRequestDataFinish"));
                // Operations arrive in the order they were pushed. PushStopOrder also goes out as
                // OnOrder, which is why OnOrder appears twice.
                Assert.Equal(new[] { "Start", "OnConnected", "OnSymbols", "OnTick", "OnDom", "OnSecurity", "OnAccounts", "OnTrade", "OnOrder", "OnOrder", "OnPosition", "OnPortfolio", "OnTransReply", "OnRequestDataFinish" }, Platform.Operations);
                Assert.Equal(250.4, ((DomData)PipeConnection.FromXml(Platform.Arguments("OnDom")[0], typeof(DomData))).Quotes.Single().Price);
                // Arguments takes the last OnOrder, which belongs to the stop order with id 9 and
                // not order 8.
                Assert.Equal(9, ((Order)PipeConnection.FromXml(Platform.Arguments("OnOrder")[0], typeof(Order))).OrderId);
            });
        }

        [Fact]
        public void PlatformRequestsAreQueuedOnce()
        {
            Connected(client =>
            {
                client.PushSymbols(new[] { Sber });
                Platform.Send("RequestData");
                Platform.Send("SendTrans", new QuikTransaction { TransId = 11, SecSymbol = "SBER", SecClass = "TQBR" });
                Platform.Send("RegisterQuotes", Sber.SymbolId);
                Platform.Send("RegisterTicks", Sber.SymbolId);
                Platform.Send("RegisterSecurity", Sber.SymbolId);
                var requests = TakeRequests(client, 5);
                // The kinds are RequestData 5, SendTrans 1, then quotes 2, ticks 3 and security 4,
                // in the order they were sent, which matches the codes in RegistrationRules.
                Assert.Equal(new[] { 5, 1, 2, 3, 4 }, requests.Select(r => r.Kind));
                Assert.Equal(11, ((QuikTransaction)requests[1].Data).TransId);
                // The three register requests carry the full SymbolInfo looked up from the pushed
                // list by its id, not just the id string.
                Assert.All(requests.Skip(2), r => Assert.Equal("SBER", ((SymbolInfo)r.Data).Code));

                // Repeats and an unknown symbol queue nothing; the RequestData after them marks the end.
                Platform.Send("RegisterQuotes", Sber.SymbolId);
                Platform.Send("RegisterTicks", Sber.SymbolId);
                Platform.Send("RegisterSecurity", Sber.SymbolId);
                Platform.Send("RegisterQuotes", "GAZP_TQBR");
                Platform.Send("RequestData");
                Assert.Equal(new[] { 5 }, TakeRequests(client, 1).Select(r => r.Kind));
            });
        }

        [Fact]
        public void RequestTicksSendsEncodedTicksOfCachedSymbolsOnly()
        {
            Connected(client =>
            {
                var tick = new MarketTick { SymbolId = Sber.SymbolId, Time = new DateTime(2024, 1, 1), Price = 250.5, Size = 3 };
                // CacheSymbol supplies the 0.01 price step that is used to encode this symbol's
                // cached ticks.
                client.CacheSymbol(Sber);
                client.CacheTick(tick);
                Platform.Send("RequestTicks", Sber.SymbolId);
                Platform.Send("RequestTicks", "GAZP_TQBR");
                // Both requests are answered, including the one for the unknown symbol.
                WaitFor(() => Platform.Operations.Count(o => o == "OnTicks") == 2);

                // Each OnTicks call carries the symbol id and then the encoded bytes. The
                // dictionary would throw if one symbol were answered twice.
                var sent = Platform.Calls.Where(c => c.Operation == "OnTicks").ToDictionary(
                    c => (string)PipeConnection.FromXml(c.Arguments[0], typeof(string)),
                    c => (byte[])PipeConnection.FromXml(c.Arguments[1], typeof(byte[])));
                var encoder = new TickEncoder(0.01);
                encoder.AppendTick(tick);
                // The bytes sent must equal those of a fresh encoder with the same step that was
                // fed the same single tick.
                Assert.Equal(encoder.GetBytes(), sent[Sber.SymbolId]);
                Assert.Null(sent["GAZP_TQBR"]);
            });
        }

        /// <summary>
        /// An id whose symbol is unknown is not kept, so a call after the symbol list arrives
        /// queues its request; a repeat queues nothing; each kind keeps its own ids.
        /// </summary>
        [Fact]
        public void RegistrationRules()
        {
            // Each row holds the request kind's code and the calls that register, unregister and
            // check that kind, so one loop body can test all three.
            var kinds = new (int Code, Action<TradeClient, string> Register, Action<TradeClient, string> UnRegister, Func<TradeClient, string, bool> IsRegistered)[]
            {
                (2, (c, s) => c.RegisterQuotes(s), (c, s) => c.UnRegisterQuotes(s), (c, s) => c.IsQuotesRegistered(s)),
                (3, (c, s) => c.RegisterTicks(s), (c, s) => c.UnRegisterTicks(s), (c, s) => c.IsTicksRegistered(s)),
                (4, (c, s) => c.RegisterSecurity(s), (c, s) => c.UnRegisterSecurity(s), (c, s) => c.IsSecurityRegistered(s)),
            };
            Connected(client =>
            {
                foreach (var kind in kinds)
                {
                    kind.Register(client, Sber.SymbolId);
                    // No symbol list has been pushed yet, so the id is not kept and nothing is
                    // queued.
                    Assert.False(kind.IsRegistered(client, Sber.SymbolId));
                    Assert.Empty(client.TakePendingRequests());

                    client.PushSymbols(new[] { Sber });
                    kind.Register(client, Sber.SymbolId);
                    Assert.Equal(new[] { kind.Code }, client.TakePendingRequests().Select(r => r.Kind));
                    kind.Register(client, Sber.SymbolId);
                    Assert.Empty(client.TakePendingRequests());

                    kind.UnRegister(client, Sber.SymbolId);
                    Assert.False(kind.IsRegistered(client, Sber.SymbolId));
                    kind.Register(client, Sber.SymbolId);
                    Assert.Equal(new[] { kind.Code }, client.TakePendingRequests().Select(r => r.Kind));
                    // Registering one kind must leave the same symbol unregistered for both other
                    // kinds.
                    Assert.DoesNotContain(kinds, k => k.Code != kind.Code && k.IsRegistered(client, Sber.SymbolId));
                    kind.UnRegister(client, Sber.SymbolId);
                    // Unregistering and clearing the symbol list make the next kind start again
                    // from an unknown symbol.
                    client.PushSymbols(new SymbolInfo[0]);
                }
            });
        }
    }
}
