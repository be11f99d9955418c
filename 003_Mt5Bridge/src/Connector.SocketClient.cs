/*
 * Bridges a native trading terminal to a WCF duplex server over a local named pipe. Connector's
 * static methods are exported as unmanaged entry points. Through them the terminal pushes
 * accounts, symbols, positions, orders, trades, ticks, books and securities in, and polls trade
 * requests and subscriptions out. Each push becomes a message object handed to the single
 * TradeClient instance, which keeps some of it in a StateStore and forwards it to the server only
 * while the last ping succeeded. Initialize starts a background loop that pings once a second and
 * rebuilds the channel after failures. Deinitialize ends that loop and clears the store.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.ServiceModel;
using System.Timers;
using System.Text;
using RGiesecke.DllExport;

namespace Mt5Bridge
{
    /// <summary>
    /// Exported entry points, which native callers reach by the names in the DllExport attributes
    /// rather than the C# method names. They share two session handles, the broker name and the set
    /// of symbols with a real book, and every one of them goes through TradeClient.Instance.
    /// </summary>
    internal static class Connector
    {
        /// <summary>
        /// Time offset from EST
        /// </summary>
        public static TimeSpan ServerOffset { get; }
        /// <summary>
        /// Unix time start
        /// </summary>
        public static DateTime Epoch { get; }
        /// <summary>
        /// Set by both Initialize and InitializeDataRequesting; GetTimeShift compares it against
        /// fixed names.
        /// </summary>
        private static string broker = string.Empty;
        /// <summary>
        /// Symbols for which a real or reset book has arrived since the data session opened.
        /// ReportSecurity and ReportEmptySecurity synthesise a two-level book only for symbols
        /// missing from this set.
        /// </summary>
        private static HashSet<string> domSymbols = new HashSet<string>();
        /// <summary>
        /// -1 means no trade session is open; otherwise it holds the handle returned by Initialize,
        /// which Deinitialize must pass back.
        /// </summary>
        private static long session = -1;
        /// <summary>
        /// Same rule as session, but for the data-requesting session opened by
        /// InitializeDataRequesting.
        /// </summary>
        private static long dataSession = -1;

        static Connector()
        {
            // Creating the singleton in the type initializer guarantees Instance is set before any
            // exported method dereferences it.
            TradeClient.EnsureInstance();

            // Computed once when the type loads, as Eastern time minus UTC, for example -5 hours
            // while Eastern is UTC-5; it is not recomputed afterwards.
            ServerOffset = TimeZoneInfo.ConvertTime(DateTime.UtcNow, TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time")) - DateTime.UtcNow;
            Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        }

        /// <summary>
        /// Initialize connection
        /// </summary>
        /// <param name="login">Login</param>
        /// <param name="brokerName">Broker</param>
        /// <param name="offsetHours">Time offset</param>
        [DllExport("Initialize", CallingConvention.StdCall)]
        public static long Connect([MarshalAs(UnmanagedType.LPWStr)]string login, [MarshalAs(UnmanagedType.LPWStr)]string brokerName, [MarshalAs(UnmanagedType.I4)]int offsetHours)
        {
            // A second Initialize while a session is open returns -1 and leaves the running
            // session untouched.
            if (session >= 0)
                return -1;

            // The current tick count is a large positive number, so it never collides with the -1
            // used for "no session".
            session = DateTime.Now.Ticks;
            broker = brokerName;
            var offset = new TimeSpan(offsetHours, 0, 0);

            // Starts the reconnect loop with connected set to false; the terminal reports
            // readiness later through the RequestData export, which calls NotifyConnected.
            TradeClient.Instance.BeginConnecting(login, brokerName, false, offset);

            var version = System.Reflection.Assembly.GetAssembly(typeof(Connector)).GetName().Version;

            Logger.Info($"Connector v.{version} initialized for {brokerName}. Time offset: {offset}");

            return session;
        }

        /// <summary>
        /// Deinitialize connection
        /// </summary>
        /// <param name="slot">Slot</param>
        [DllExport("Deinitialize", CallingConvention.StdCall)]
        public static void Disconnect(long slot)
        {
            // A handle that does not match the open session is ignored, so a stale caller cannot
            // stop a newer session.
            if (session != slot)
                return;

            session = -1;
            TradeClient.Instance.Stop();
        }

        /// <summary>
        /// Initialize data requesting
        /// </summary>
        /// <param name="login">Login</param>
        /// <param name="brokerName">Broker</param>
        [DllExport("InitializeDataRequesting", CallingConvention.StdCall)]
        public static long OpenSession([MarshalAs(UnmanagedType.LPWStr)]string login, [MarshalAs(UnmanagedType.LPWStr)]string brokerName)
        {
            if (dataSession >= 0)
                return -1;

            // A fresh set per data session means books seen in an earlier session no longer
            // suppress synthetic books.
            domSymbols = new HashSet<string>();
            dataSession = DateTime.Now.Ticks;
            broker = brokerName;
            return dataSession;
        }

        /// <summary>
        /// Deinitialize data requesting
        /// </summary>
        /// <param name="slot">Slot</param>
        [DllExport("DeinitializeDataRequesting", CallingConvention.StdCall)]
        public static void CloseSession(long slot)
        {
            domSymbols.Clear();

            if (dataSession == slot)
                dataSession = -1;
        }

        /// <summary>
        /// Request data from client
        /// </summary>
        [DllExport("RequestData", CallingConvention.StdCall)]
        public static void NotifyConnected()
        {
            // The export named RequestData only marks the terminal as ready and tells the server
            // if it is reachable.
            TradeClient.Instance.SetConnected();
        }

        /// <summary>
        /// Reset data from client
        /// </summary>
        [DllExport("ResetData", CallingConvention.StdCall)]
        public static void NotifyDisconnected()
        {
            TradeClient.Instance.SetDisconnected();
        }

        /// <summary>
        /// Add Account data to pool
        /// </summary>
        /// <param name="login">Login</param>
        /// <param name="group">Group name</param>
        /// <param name="hedged">Hedged</param>
        /// <param name="accountTradeAllowed">AccountTradeAllowed</param>
        /// <param name="accountTradeExpert">AccountTradeExpert</param>
        /// <param name="mqlTradeAllowed">MqlTradeAllowed</param>
        /// <param name="terminalTradeAllowed">TerminalTradeAllowed</param>
        [DllExport("AddAccountData", CallingConvention.StdCall)]
        public static void ReportAccount(long login, [MarshalAs(UnmanagedType.LPWStr)]string group, [MarshalAs(UnmanagedType.U1)]bool hedged, [MarshalAs(UnmanagedType.U1)]bool accountTradeAllowed, [MarshalAs(UnmanagedType.U1)]bool accountTradeExpert, [MarshalAs(UnmanagedType.U1)]bool mqlTradeAllowed, [MarshalAs(UnmanagedType.U1)]bool terminalTradeAllowed)
        {
            // "F0" on a long yields plain digits, for example 12345 becomes "12345"; every Account
            // string in this class uses the same form.
            var account = login.ToString("F0");

            TradeClient.Instance.AddAccount(new Mt5Account
            {
                Account = account,
                Classes = group,
                IsHedgingAllowed = hedged,
                AccountTradeAllowed = accountTradeAllowed,
                AccountTradeExpert = accountTradeExpert,
                MqlTradeAllowed = mqlTradeAllowed,
                TerminalTradeAllowed = terminalTradeAllowed
            });
        }

        /// <summary>
        /// Add symbol to pool
        /// </summary>
        /// <param name="symbol">Symbol</param>
        /// <param name="symbolClass">Symbol class</param>
        /// <param name="contractSize">Contract size</param>
        [DllExport("AddSymbol", CallingConvention.StdCall)]
        public static void ReportSymbol([MarshalAs(UnmanagedType.LPWStr)]string symbol, [MarshalAs(UnmanagedType.LPWStr)]string symbolClass, double contractSize)
        {
            TradeClient.Instance.ReportSymbol(new Mt5Symbol { Symbol = symbol, Class = symbolClass, ContractSize = contractSize });
        }

        /// <summary>
        /// Add portfolio data to pool
        /// </summary>
        /// <param name="account">Account</param>
        [DllExport("AddTrade", CallingConvention.StdCall)]
        public static void ReportPortfolio(long account, [MarshalAs(UnmanagedType.LPWStr)]string currency, double balance, double equity, double margin, double freeMargin, double profit)
        {
            // The account number is used both as the Account and as the PortfolioID.
            TradeClient.Instance.PublishPortfolio(new Portfolio
            {
                Account = account.ToString("F0"),
                PortfolioID = account.ToString("F0"),
                Currency = currency,
                Balance = balance,
                UsedMargin = margin,
                FreeMargin = freeMargin,
                UnrealizedPnl = profit
            });
        }

        /// <summary>
        /// Add position data to pool
        /// </summary>
        /// <param name="symbols">Comma separated symbols</param>
        /// <param name="positions">Positions</param>
        /// <param name="count">Positions count</param>
        [DllExport("AddPositions", CallingConvention.StdCall)]
        public static void ReportPositions([MarshalAs(UnmanagedType.LPWStr)]string symbols, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)]RawPosition[] positions, int count)
        {
            // Symbols arrive as one comma-separated string aligned by index with the positions
            // array. For example, "EURUSD,,GBPUSD" with count 3 yields two positions, because the
            // empty name at index 1 is skipped.
            var symbolList = symbols.Split(',');
            var result = new List<Position>();

            for (var i = 0; i < count; i++)
            {
                if (string.IsNullOrEmpty(symbolList[i]))
                    continue;

                var raw = positions[i];

                var position = new Position
                {
                    PositionID = raw.Ticket.ToString(),
                    PosNumID = raw.Ticket,
                    Account = raw.Account.ToString("F0"),
                    Symbol = symbolList[i],
                    Quantity = raw.Quantity,
                    AvgPrice = raw.Price,
                    UnrealizedPnl = raw.Profit
                };

                result.Add(position);
            }

            // Even an empty array is published, and PublishPositions still zeroes every stored
            // position in that case.
            TradeClient.Instance.PublishPositions(result.ToArray());
        }

        /// <summary>
        /// Takes the next trade request
        /// </summary>
        /// <param name="signal">Symbol</param>
        /// <param name="transId">Trans id</param>
        /// <param name="status">Command (Cmd)</param>
        /// <param name="account">Account (the login as a number)</param>
        /// <param name="price">Price</param>
        /// <param name="stopPrice">Stop price</param>
        /// <param name="quantity">Quantity</param>
        /// <param name="ticket">Order id</param>
        /// <param name="errorCode">Side</param>
        /// <param name="isInternal">Order type (Type)</param>
        /// <returns>True if a request was taken</returns>
        [DllExport("GetSignal", CallingConvention.StdCall)]
        public static bool TryGetTradeRequest([Out, MarshalAs(UnmanagedType.LPWStr)]StringBuilder signal, ref long transId, ref long status, ref long account, ref double price, ref double stopPrice, ref double quantity, ref long ticket, ref long errorCode, ref long isInternal)
        {
            // When the queue is empty it returns false and leaves the caller's buffer and ref
            // values as they were. Otherwise the buffer is cleared and refilled.
            var request = TradeClient.Instance.PopTradeRequest();

            if (request == null)
            {
                return false;
            }

            signal.Clear();
            signal.Append(request.Symbol);
            transId = request.TransID;
            status = request.Cmd;
            // The account travels as a string in the request and is converted back to the numeric
            // login form here.
            account = Convert.ToInt64(request.Account);
            price = request.Price;
            stopPrice = request.StopPrice;
            quantity = request.Quantity;
            ticket = request.OrderID;
            errorCode = request.Side;
            isInternal = request.Type;
            return true;
        }

        /// <summary>
        /// Call trans reply
        /// </summary>
        /// <param name="ticket">Ticket ID</param>
        /// <param name="transId">Trans ID</param>
        /// <param name="success">Trans status</param>
        /// <param name="message">Error Text</param>
        [DllExport("SetTransReply", CallingConvention.StdCall)]
        public static void ReportTransReply(long ticket, long transId, [MarshalAs(UnmanagedType.U1)]bool success, [MarshalAs(UnmanagedType.LPWStr)]string message)
        {
            // The terminal reports success, while the reply carries the inverse as Error.
            var reply = new TransReply
            {
                OrderID = ticket,
                TransID = transId,
                Error = !success,
                Msg = message
            };

            TradeClient.Instance.PublishTransReply(reply);
        }

        /// <summary>
        /// Add trade data to pool
        /// </summary>
        [DllExport("AddTradeData", CallingConvention.StdCall)]
        public static void ReportTrade([MarshalAs(UnmanagedType.LPWStr)]string symbol, long account, long tradeId, long orderId, long time, double price, double quantity, long direction, double commission, double profit)
        {
            // Commission is always sent as a non-negative magnitude, and the direction code is
            // narrowed to int as Side.
            var trade = new Trade
            {
                TradeID = tradeId,
                OrderID = orderId,
                Account = account.ToString("F0"),
                Symbol = symbol,
                Time = time,
                Side = (int)direction,
                Price = price,
                Quantity = quantity,
                Comission = Math.Abs(commission),
                RealizedPnl = profit
            };

            TradeClient.Instance.PublishTrade(trade);
        }

        /// <summary>
        /// Add order data to pool
        /// </summary>
        /// <param name="symbol">Order symbol</param>
        /// <param name="account">Account</param>
        /// <param name="orderId">Order id</param>
        /// <param name="transId">Trans id</param>
        /// <param name="orderType">Order type</param>
        /// <param name="quantity">Order quantity</param>
        /// <param name="price">Order price</param>
        /// <param name="stopLimitPrice">Order stop limit price</param>
        /// <param name="stopLoss">Stop loss</param>
        /// <param name="takeProfit">Take profit</param>
        /// <param name="timeType">Order time type</param>
        [DllExport("AddOrderData", CallingConvention.StdCall)]
        public static void ReportOrder([MarshalAs(UnmanagedType.LPWStr)]string symbol, long account, long orderId, long transId, long orderType, long quantity, double price, double stopLimitPrice, double stopLoss, double takeProfit, long timeType)
        {
            // Codes 0–7 pair a buy and a sell variant of each order type; any other code leaves
            // type at 0.
            var type = 0;

            switch (orderType)
            {
                case 0:	//buy
                case 1:	//sell
                    type = (int)EOrderType.Market;
                    break;
                case 2:	//buy limit
                case 3: //sell limit
                    type = (int)EOrderType.Limit;
                    break;
                case 4:	//buy stop
                case 5:	//sell stop
                    type = (int)EOrderType.Stop;
                    break;
                case 6: //buy stop limit
                case 7:	//sell stop limit
                    type = (int)EOrderType.StopLimit;
                    break;
            }

            // Codes outside 0–9 leave tif at 0.
            var tif = 0;

            switch (timeType)
            {
                case 0: //order_time_gtc
                case 1: //order_time_day
                case 7: //order_time_oct
                case 8: //order_time_oct_day
                case 9: //order_time_oct_spread
                    tif = (int)ETif.Gtc;
                    break;
                case 3: //order_time_specified
                case 4: //order_time_specified_day
                    tif = (int)ETif.Expires;
                    break;
                case 2: //order_time_order_fill
                case 5: //order_time_candle
                case 6: //order_time_other_candle
                    tif = (int)ETif.Unknown;
                    break;
            }

            // Even codes 0, 2, 4 and 6 are buy variants and odd codes are sell, matching the pairs
            // in the switch above.
            var side = orderType == 0 || orderType == 2 || orderType == 4 || orderType == 6 ? Order.Buy : Order.Sell;

            var order = new Order
            {
                OrderID = orderId,
                TransID = transId,
                Account = account.ToString("F0"),
                Symbol = symbol,
                Type = type,
                Quantity = quantity,
                Price = price,
                Side = side
            };

            // For stop and stop-limit orders the two prices swap roles. A buy stop limit (6) with
            // price 1.2000 and stopLimitPrice 1.1990 is sent with StopPrice 1.2000 and Price
            // 1.1990. A plain stop takes whatever stopLimitPrice holds as its Price.
            if (order.Type == Order.Stop || order.Type == Order.StopLimit)
            {
                order.Price = stopLimitPrice;
                order.StopPrice = price;
            }

            TradeClient.Instance.PublishOrder(order);
        }

        /// <summary>
        /// Takes the next subscription
        /// </summary>
        [DllExport("NextOrder", CallingConvention.StdCall)]
        public static bool TryGetSubscription([Out, MarshalAs(UnmanagedType.LPWStr)]StringBuilder symbol, [In, Out, MarshalAs(UnmanagedType.U1)]ref bool ticks, [In, Out, MarshalAs(UnmanagedType.U1)]ref bool dom, [In, Out, MarshalAs(UnmanagedType.U1)]ref bool security)
        {
            // Same polling contract as TryGetTradeRequest. The dom flag receives Level2 and
            // security receives Level1.
            var subscription = TradeClient.Instance.PopSubscription();

            if (subscription == null)
            {
                return false;
            }

            symbol.Clear();
            symbol.Append(subscription.Symbol);
            ticks = subscription.Ticks;
            dom = subscription.Level2;
            security = subscription.Level1;
            return true;
        }

        /// <summary>
        /// Publishes a tick
        /// </summary>
        [DllExport("AddTicksData", CallingConvention.StdCall)]
        public static void ReportTick([MarshalAs(UnmanagedType.LPWStr)]string symbol, long time, double price, long volume, double bid, double ask, long flags, long id)
        {
            // Full trade tick with last price and size; the flags value is passed through as Side.
            var tick = new Tick
            {
                Symbol = symbol,
                Time = time,
                Price = price,
                Size = volume,
                BidPrice = bid,
                AskPrice = ask,
                Side = (int)flags
            };

            TradeClient.Instance.PublishTick(tick);
        }

        /// <summary>
        /// Quote-only tick, marked Forex, that carries bid and ask but no last price or size.
        /// </summary>
        [DllExport("AddTickData", CallingConvention.StdCall)]
        public static void ReportQuote([MarshalAs(UnmanagedType.LPWStr)]string symbol, long time, double bid, double ask)
        {
            var tick = new Tick
            {
                Forex = true,
                Symbol = symbol,
                Time = time,
                BidPrice = bid,
                AskPrice = ask
            };

            TradeClient.Instance.PublishTick(tick);
        }

        /// <summary>
        /// Publishes an order book
        /// </summary>
        [DllExport("AddOrderBook", CallingConvention.StdCall)]
        public static void ReportDom([MarshalAs(UnmanagedType.LPWStr)]string symbol, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 3)]double[] prices, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 3)]long[] sizes, long count)
        {
            // An empty book returns before the symbol is marked, so security updates keep
            // synthesising a book for it.
            if (count == 0)
                return;

            // Once marked, the symbol no longer gets synthetic books from ReportSecurity or
            // ReportEmptySecurity until the data session is reopened.
            domSymbols.Add(symbol);

            var dom = BuildDom(symbol, prices, sizes, count, false);
            TradeClient.Instance.PublishDom(dom);
        }

        /// <summary>
        /// Unlike ReportDom, this marks the symbol even when count is 0, and the snapshot is
        /// flagged Forex because isEmpty is true.
        /// </summary>
        [DllExport("AddEmptyOrderBook", CallingConvention.StdCall)]
        public static void ReportDomReset([MarshalAs(UnmanagedType.LPWStr)]string symbol, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 3)]double[] prices, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 3)]long[] sizes, long count)
        {
            domSymbols.Add(symbol);

            var dom = BuildDom(symbol, prices, sizes, count, true);
            TradeClient.Instance.PublishDom(dom);
        }

        /// <summary>
        /// Add security
        /// </summary>
        [DllExport("AddSecurity", CallingConvention.StdCall)]
        public static void ReportSecurity([MarshalAs(UnmanagedType.LPWStr)]string symbol, double bid, double ask, double last, long volume, double high, double low, double tickSize, double tickValue, long digits, long expirationTime, long startTime, double contractSize, long tradeMode, long executionMode, long calcMode, long fillingMode, double minVolume, double maxVolume, double marginInitial, long time)
        {
            var security = new Security
            {
                Symbol = symbol,
                BidPrice = bid,
                AskPrice = ask,
                LastPrice = last,
                Volume = volume,
                HighPrice = high,
                LowPrice = low,
                Margin = marginInitial,
                LastTime = time
            };

            TradeClient.Instance.PublishSecurity(security);

            // Symbols without a real book get a synthetic one built from the security's own quote.
            if (!domSymbols.Contains(symbol))
            {
                // The ask is given -volume so it becomes a sell level, and the bid +volume so it
                // becomes a buy level. If volume is 0, both levels come out as sell, since only
                // positive sizes count as buy.
                var dom = BuildDom(symbol, new[] { ask, bid }, new[] { -volume, volume }, 2L, false);
                TradeClient.Instance.PublishEmptyDom(dom);
            }
        }

        /// <summary>
        /// Add empty security
        /// </summary>
        [DllExport("AddEmptySecurity", CallingConvention.StdCall)]
        public static void ReportEmptySecurity([MarshalAs(UnmanagedType.LPWStr)]string symbol, double bid, double ask)
        {
            var security = new Security
            {
                IsForex = true,
                Symbol = symbol,
                BidPrice = bid,
                AskPrice = ask
            };

            TradeClient.Instance.PublishSecurity(security);

            if (!domSymbols.Contains(symbol))
            {
                // Here the synthetic book uses a fixed size of 100000 per side and is flagged
                // Forex.
                var dom = BuildDom(symbol, new[] { ask, bid }, new long[] { -100000, 100000 }, 2L, true);
                TradeClient.Instance.PublishEmptyDom(dom);
            }
        }

        /// <summary>
        /// Day end mt5 shift
        /// </summary>
        [DllExport("GetDayEndMt5Shift", CallingConvention.StdCall)]
        public static long GetTimeShift(bool flag)
        {
            // For three fixed broker names it returns the milliseconds since the Unix epoch of the
            // current UTC time minus 30 minutes. Every other broker, including an empty name
            // before any session, gets 0.
            if (broker == "AMP Global Clearing LLC" || broker == "AMP Global Ltd." || broker == "Just2Trade Online Ltd")
            {
                var start = Epoch.Ticks;
                var now = DateTime.UtcNow.AddMinutes(-30).Ticks;
                // Ticks are 100 ns, so dividing by 10000 gives milliseconds; for example, one hour
                // of 36,000,000,000 ticks becomes 3,600,000.
                return (now - start) / 10000;
            }

            return 0;
        }

        /// <summary>
        /// Reads the first count entries of prices and sizes. The absolute size becomes the level
        /// size, and its sign picks the side: a positive size is Buy, while zero or negative is
        /// Sell.
        /// </summary>
        private static DomSnapshot BuildDom(string symbol, double[] prices, long[] sizes, long count, bool isEmpty)
        {
            var dom = new DomSnapshot()
            {
                Symbol = symbol,
                Forex = isEmpty
            };

            for (var i = 0; i < count; i++)
            {
                dom.Quotes.Add(new DomLevel()
                {
                    Price = prices[i],
                    Size = Math.Abs(sizes[i]),
                    Side = (sizes[i] > 0) ? (int)EOrderDirection.Buy : (int)EOrderDirection.Sell
                });
            }

            return dom;
        }
    }

    /// <summary>
    /// Client side of the duplex channel and holder of the StateStore. It keeps connection state,
    /// caches what the terminal reports, and forwards events to the server.
    /// </summary>
    internal sealed class TradeClient : ClientBase, IDisposable
    {
        /// <summary>
        /// Set once by EnsureInstance from Connector's type initializer.
        /// </summary>
        private static TradeClient instance;
        /// <summary>
        /// Channel to the server. It is null until created and is reset to null after a failed ping
        /// or a disposed factory.
        /// </summary>
        private ITradeServer server;
        private string login;
        private string broker;
        private TimeSpan timeOffset;
        /// <summary>
        /// True once the terminal reported ready. StartSession replays it to the server after each
        /// reconnect.
        /// </summary>
        private bool isConnected = false;
        /// <summary>
        /// Ends WaitForServer when set; starts true so no loop runs before BeginConnecting.
        /// </summary>
        private bool stopped = true;
        /// <summary>
        /// Result of the most recent ping. Every server call checks it first, so while it is false
        /// events are dropped, though trades, orders and positions still reach the store.
        /// </summary>
        private bool isAlive;
        /// <summary>
        /// Generation counter that lets each BeginConnecting retire the loop started by the
        /// previous call.
        /// </summary>
        private int loop;
        private DuplexChannelFactory<ITradeServer> factory;
        public static TradeClient Instance { get { return instance; } set { instance = value; } }
        private readonly StateStore store = new StateStore();

        public TradeClient()
        {

        }


        public static void EnsureInstance()
        {
            if (Instance == null)
                Instance = new TradeClient();
        }

        /// <summary>
        /// Wait until client will be ready for connection; a later BeginConnecting ends this loop
        /// </summary>
        private void WaitForServer(int current)
        {
            // Exits when Stop sets stopped or when a newer BeginConnecting increments loop beyond
            // the captured generation.
            while (!stopped && current == loop)
            {
                if (!CheckConnection())
                {
                    TryConnect();
                }

                // Polls once a second, both while healthy and while reconnecting.
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Try connecting or reconnecting
        /// </summary>
        private void TryConnect()
        {
            try
            {
                if (factory == null)
                    factory = new DuplexChannelFactory<ITradeServer>(this, new NetNamedPipeBinding(NetNamedPipeSecurityMode.None) { MaxReceivedMessageSize = int.MaxValue, MaxBufferSize = int.MaxValue }, new EndpointAddress("net.pipe://localhost/SelreNiaPipeMt5"));

                if (server == null)
                    server = factory.CreateChannel();

                // StartSession is sent only after the newly created channel answers a ping.
                if (CheckConnection())
                    StartSession();
            }
            catch (ObjectDisposedException)
            {
                // A disposed factory or channel cannot be reused, so both are aborted and dropped
                // and the next pass rebuilds them.
                factory?.Abort();
                factory = null;
                (server as IClientChannel)?.Abort();
                server = null;
            }
            catch (Exception exception)
            {
                // Other failures keep the factory and channel for the next one-second attempt.
                HandleError(exception);
            }
        }

        /// <summary>
        /// Check connection
        /// </summary>
        /// <returns>Pong</returns>
        private bool CheckConnection()
        {
            bool pong;

            try
            {
                // A missing channel counts as no pong without attempting a call.
                pong = server != null && server.Ping();
            }
            catch (Exception exception)
            {
                (server as IClientChannel)?.Abort();
                server = null;
                pong = false;

                HandleError(exception);
            }

            // Every publish method reads this flag.
            isAlive = pong;

            return pong;
        }

        /// <summary>
        /// Tell client that we are started
        /// </summary>
        private void StartSession()
        {
            try
            {
                if (!isAlive)
                    return;

                // Announces the login, broker and offset given to BeginConnecting, then repeats
                // OnConnected if the terminal had already reported ready before this reconnect.
                server.Start(login, broker, timeOffset);

                if (isConnected)
                    server.OnConnected();
            }
            catch (Exception exception)
            {
                HandleError(exception);
            }
        }

        #region IDisposable Members

        public void Dispose()
        {
            // Unlike Stop, this sends no Stop to the server and leaves the store intact.
            stopped = true;
            factory?.Close();
        }

        #endregion

        #region IConnector Members

        /// <summary>
        /// Active
        /// </summary>
        public void BeginConnecting(string login, string broker, bool connected, TimeSpan offset)
        {
            // An empty login starts no loop, so isAlive stays false and nothing is forwarded.
            if (string.IsNullOrEmpty(login))
                return;

            this.login = login;
            this.broker = broker;
            timeOffset = offset;
            isConnected = connected;
            stopped = false;

            // Bumping the generation makes any earlier loop exit on its next check, and the
            // captured value keeps this loop running.
            var current = ++loop;
            Task.Factory.StartNew(() => WaitForServer(current));
        }

        /// <summary>
        /// Deactivate
        /// </summary>
        public void Stop()
        {
            // Setting stopped first ensures the loop exits even if the server calls below fail.
            stopped = true;

            try
            {
                if (isAlive)
                    server.Stop();
            }
            catch (Exception exception)
            {
                HandleError(exception);
            }

            // Clears cached accounts, symbols, orders, trades, positions and queues, so a later
            // session starts empty.
            store.Clear();

            try
            {
                factory?.Close();
            }
            catch (Exception exception)
            {
                HandleError(exception);
            }

            factory = null;
            server = null;
            isAlive = false;
        }

        /// <summary>
        /// When client is ready
        /// </summary>
        public void SetConnected()
        {
            // The flag is kept even when the server is unreachable, so StartSession can replay
            // OnConnected after reconnecting.
            isConnected = true;

            try
            {
                if (isAlive)
                    server.OnConnected();
            }
            catch (Exception exception)
            {
                HandleError(exception);
            }
        }

        /// <summary>
        /// When client reset their data
        /// </summary>
        public void SetDisconnected()
        {
            isConnected = false;

            try
            {
                if (isAlive)
                    server.OnDisconnected();
            }
            catch (Exception exception)
            {
                HandleError(exception);
            }
        }

        /// <summary>
        /// When data tick
        /// </summary>
        public void PublishTick(Tick tick)
        {
            // A tick is forwarded only when store.AddTick returns true.
            if (!store.AddTick(tick))
                return;

            try
            {
                if (isAlive)
                    server.OnTick(tick);
            }
            catch (Exception exception)
            {
                HandleError(exception);
            }
        }

        /// <summary>
        /// When dom updated
        /// </summary>
        public void PublishDom(DomSnapshot dom)
        {
            try
            {
                if (isAlive)
                    server.OnDom(dom);
            }
            catch (Exception exception)
            {
                HandleError(exception);
            }
        }

        /// <summary>
        /// When empty dom issued from mt5
        /// </summary>
        public void PublishEmptyDom(DomSnapshot dom)
        {
            try
            {
                if (isAlive)
                    server.OnEmptyDom(dom);
            }
            catch (Exception exception)
            {
                HandleError(exception);
            }
        }

        /// <summary>
        /// When security reported
        /// </summary>
        public void PublishSecurity(Security security)
        {
            try
            {
                if (isAlive)
                    server.OnSecurity(security);
            }
            catch (Exception exception)
            {
                HandleError(exception);
            }
        }

        /// <summary>
        /// When trade issued
        /// </summary>
        public void PublishTrade(Trade trade)
        {
            // The trade is stored before the alive check, so it is included in later history
            // replays even if it could not be sent now.
            store.AddTrade(trade);

            try
            {
                if (isAlive)
                    server.OnTrade(trade);
            }
            catch (Exception exception)
            {
                HandleError(exception);
            }
        }

        /// <summary>
        /// When order issued
        /// </summary>
        public void PublishOrder(Order order)
        {
            store.AddOrder(order);

            try
            {
                if (isAlive)
                    server.OnOrder(order);
            }
            catch (Exception exception)
            {
                HandleError(exception);
            }
        }

        /// <summary>
        /// When position report issued
        /// </summary>
        public void PublishPositions(Position[] positions)
        {
            // Every stored position is zeroed before the new ones are added. The whole store list,
            // not just the incoming array, is then sent.
            ClearPositions();

            foreach (var position in positions)
            {
                store.AddPosition(position);
            }

            try
            {
                var list = store.GetPositions();

                if (isAlive)
                    server.OnPositions(list.ToArray());
            }
            catch (Exception exception)
            {
                HandleError(exception);
            }
        }

        /// <summary>
        /// Clear postions
        /// </summary>
        private void ClearPositions()
        {
            var list = store.GetPositions();

            foreach (var position in list)
            {
                position.Quantity = 0;
                position.AvgPrice = 0;
                position.UnrealizedPnl = 0;
            }
        }

        /// <summary>
        /// When portfolio reported
        /// </summary>
        public void PublishPortfolio(Portfolio portfolio)
        {
            try
            {
                if (isAlive)
                    server.OnPortfolio(portfolio);
            }
            catch (Exception exception)
            {
                HandleError(exception);
            }
        }

        /// <summary>
        /// When trans reply for order recieved
        /// </summary>
        public void PublishTransReply(TransReply reply)
        {
            try
            {
                if (isAlive)
                    server.OnTransReply(reply);
            }
            catch (Exception exception)
            {
                HandleError(exception);
            }
        }

        /// <summary>
        /// Request data
        /// </summary>
        public void RequestData()
        {
            // Runs the replay on the thread pool and returns immediately.
            Task.Factory.StartNew(PublishData);
        }

        /// <summary>
        /// Replays in this order: accounts, symbols, historical orders, historical trades, then
        /// positions one by one.
        /// </summary>
        private void PublishData()
        {
            PublishAccounts();
            this.PublishSymbols();
            this.PublishHistoryOrders();
            this.PublishHistoryTrades();
            PublishPositionList();
        }

        public void PublishAccounts()
        {
            try
            {
                if (isAlive)
                    server.OnAccounts(store.GetAccounts().ToArray());
            }
            catch (Exception exception)
            {
                HandleError(exception);
            }
        }

        private void PublishSymbols()
        {
            try
            {
                if (isAlive)
                    server.OnSymbols(store.GetSymbols().ToArray());
            }
            catch (Exception exception)
            {
                HandleError(exception);
            }
        }

        private void PublishHistoryTrades()
        {
            try
            {
                foreach (var trade in store.GetTrades())
                {
                    // The flag is checked per item, so a ping failure part-way through skips the
                    // remaining items.
                    if (isAlive)
                    {
                        // IsHistory is set on the stored object itself, so it stays set for later
                        // replays.
                        trade.IsHistory = true;
                        server.OnTrade(trade);
                    }
                }
            }
            catch (Exception exception)
            {
                HandleError(exception);
            }
        }

        private void PublishHistoryOrders()
        {
            try
            {
                foreach (var order in store.GetOrders())
                {
                    if (isAlive)
                    {
                        order.IsHistory = true;
                        server.OnOrder(order);
                    }
                }
            }
            catch (Exception exception)
            {
                HandleError(exception);
            }
        }

        private void PublishPositionList()
        {
            try
            {
                foreach (var position in store.GetPositions())
                {
                    if (isAlive)
                        server.OnPosition(position);
                }
            }
            catch (Exception exception)
            {
                HandleError(exception);
            }
        }

        public void RequestTicks(string symbol)
        {
            // Sends the stored ticks for the symbol on the thread pool and returns immediately.
            Task.Factory.StartNew(() => SendTicks(symbol));
        }

        private void SendTicks(string symbol)
        {
            try
            {
                if (isAlive)
                    server.OnTicks(symbol, store.GetTicks(symbol));
            }
            catch (Exception exception)
            {
                HandleError(exception);
            }
        }

        /// <summary>
        /// Only caches the symbol; symbols reach the server solely through PublishSymbols during a
        /// replay.
        /// </summary>
        public void ReportSymbol(Mt5Symbol symbol)
        {
            store.AddSymbol(symbol);
        }

        public void AddAccount(Mt5Account account)
        {
            store.AddAccount(account);
        }

        public void AddTrade(Trade trade)
        {
            store.AddTrade(trade);
        }

        public void AddOrder(Order order)
        {
            store.AddOrder(order);
        }

        public void AddPosition(Position position)
        {
            store.AddPosition(position);
        }

        /// <summary>
        /// Queues the request for the terminal, which drains it through the GetSignal export.
        /// </summary>
        public void SendTrans(TradeRequest request)
        {
            store.AddTradeRequest(request);
        }

        /// <summary>
        /// Queues the subscription for the terminal, which drains it through the NextOrder export.
        /// </summary>
        public void Subscribe(Subscription subscription)
        {
            store.AddSubscription(subscription);
        }

        public TradeRequest PopTradeRequest()
        {
            return store.PopTradeRequest();
        }

        public Subscription PopSubscription()
        {
            return store.PopSubscription();
        }

        private static void HandleError(Exception exception)
        {
            // CommunicationException and its subclasses are not logged; the ping loop recovers
            // from them. All other exceptions are written through Logger.Error.
            if (exception is CommunicationException)
                return;

            Logger.Error(exception);
        }

        #endregion
    }
}
