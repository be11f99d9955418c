/*
 * Connects the terminal's embedded Lua runtime to the rest of the program through
 * TradeClient.Instance. A loader entry point registers managed delegates as the Lua globals main
 * and the On* event names. The event callbacks turn Lua tables into Portfolio, Position,
 * MarketTick, DomData, SecurityInfo, Trade, Order and TransReply objects and push them out. Main
 * polls TradeClient for pending requests and answers them by running Lua snippets: transactions,
 * subscriptions, parameter reads and a full table snapshot. Callbacks use the context created in
 * OnInit and requests use the one created in Main, and the data handlers serialize on SyncRoot.
 * Open futures and depo positions are kept per security code so later parameter updates can
 * revalue them, and OnStop sets the flag that ends Main's loop.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading;
using Quik.Lua;
using Quik.Models;

namespace Quik
{
    internal static class QuikBridge
    {
        /// <summary>
        /// Lua context for the state passed to main. Only the request handlers dispatched by Main
        /// use it, and Main disposes it once its loop ends.
        /// </summary>
        private static LuaContext _mainLua;
        /// <summary>
        /// Lua context for the state passed to OnInit. The event callbacks read their argument
        /// tables and run their getParamEx snippets through it, and OnStop disposes it.
        /// </summary>
        private static LuaContext _callbackLua;

        private static readonly CultureInfo Culture;

        /// <summary>
        /// One lock is shared by the data callbacks and by the request handlers that Main runs, so
        /// they execute one at a time. OnParam holds it while UpdateSecurityParams takes it again.
        /// C# monitors are re-entrant on the same thread, so that nested lock does not block.
        /// </summary>
        private static readonly object SyncRoot;

        /// <summary>
        /// OnInit and Main clear this flag and OnStop sets it. Main checks it only between polling
        /// passes, so its loop ends after the pass that is running when OnStop sets it.
        /// </summary>
        private static bool _stopped;

        /// <summary>
        /// Set in OnInit when the terminal's VERSION string begins with '8'. It stays false when
        /// that read fails.
        /// </summary>
        private static bool _isVersion8;

        /// <summary>
        /// Open depo positions, keyed by security code, with each list holding at most one entry
        /// per PositionId. OnDepoLimit and the depo block of LoadTables fill it, and
        /// UpdateSecurityParams reads it to revalue positions when a security's parameters change.
        /// </summary>
        private static readonly ConcurrentDictionary<string, List<Position>> DepoPositions;

        /// <summary>
        /// Same structure for futures positions, keyed by security code. OnFuturesClientHolding and
        /// the futures block of LoadTables fill it, and SPBFUT parameter updates revalue it.
        /// </summary>
        private static readonly ConcurrentDictionary<string, List<Position>> FuturesPositions;

        /// <summary>
        /// Each delegate handed to LuaApi.Register is also kept in a static field. This keeps it
        /// reachable for the life of the class, so it is not collected while Lua can still call it.
        /// </summary>
        private static LuaApi.LuaFunction _mainCallback;

        private static LuaApi.LuaFunction _onInitCallback;

        private static LuaApi.LuaFunction _onStopCallback;

        private static LuaApi.LuaFunction _onConnectedCallback;

        private static LuaApi.LuaFunction _onDisconnectedCallback;

        private static LuaApi.LuaFunction _onFuturesClientHoldingCallback;

        private static LuaApi.LuaFunction _onFuturesLimitChangeCallback;

        private static LuaApi.LuaFunction _onMoneyLimitCallback;

        private static LuaApi.LuaFunction _onDepoLimitCallback;

        private static LuaApi.LuaFunction _onAllTradeCallback;

        private static LuaApi.LuaFunction _onQuoteCallback;

        private static LuaApi.LuaFunction _onParamCallback;

        private static LuaApi.LuaFunction _onTradeCallback;

        private static LuaApi.LuaFunction _onOrderCallback;

        private static LuaApi.LuaFunction _onStopOrderCallback;

        private static LuaApi.LuaFunction _onTransReplyCallback;

        /// <summary>
        /// Runs once before the first member of the class is used. The lock, culture and
        /// dictionaries therefore exist, and TradeClient.EnsureInstance has run, before
        /// RegisterCallbacks or any callback touches TradeClient.Instance.
        /// </summary>
        static QuikBridge()
        {
            Culture = new CultureInfo("en-us");
            SyncRoot = new object();
            DepoPositions = new ConcurrentDictionary<string, List<Position>>();
            FuturesPositions = new ConcurrentDictionary<string, List<Position>>();
            TradeClient.EnsureInstance();
        }

        /// <summary>
        /// A bucket is created only for a non-zero quantity. A zero report for an unknown symbol
        /// leaves the dictionary unchanged, and emptying a bucket leaves the empty list in place.
        /// Example: quantity 5 for "ABC" creates bucket "ABC" with one entry, and a later report of
        /// 0 with the same PositionId removes that entry, leaving an empty list.
        /// </summary>
        private static void UpdatePosition(ConcurrentDictionary<string, List<Position>> positions, Position position)
        {
            // Skips positions whose limit kind is present and negative. A null kind, as futures
            // positions carry, always passes.
            if (position.Register < 0)
            {
                return;
            }
            // ContainsKey and TryAdd are two separate steps. If the key appears in between, TryAdd
            // returns false and TryGetValue below still picks up whichever list is stored.
            if (!positions.ContainsKey(position.Symbol) && position.Quantity != 0)
            {
                positions.TryAdd(position.Symbol, new List<Position>());
            }
            if (positions.TryGetValue(position.Symbol, out var list))
            {
                // Positions in one bucket are matched by their PositionId. A non-zero quantity adds or
                // replaces the entry, and zero removes it. This keeps each list limited to open
                // positions.
                int index = list.FindIndex((Position i) => i.PositionId == position.PositionId);
                if (index == -1)
                {
                    if (position.Quantity != 0)
                    {
                        list.Add(position);
                    }
                }
                else if (position.Quantity != 0)
                {
                    list[index] = position;
                }
                else
                {
                    list.RemoveAt(index);
                }
            }
        }

        /// <summary>
        /// Revalues and re-pushes every position held for securityCode, using the freshly read
        /// security. Nothing happens when there is no bucket for that code. The list is enumerated
        /// in place, so it must not change during the loop; the callers and every writer through
        /// UpdatePosition hold SyncRoot.
        /// </summary>
        private static void UpdatePositionPrices(ConcurrentDictionary<string, List<Position>> positions, string securityCode, SecurityInfo security)
        {
            if (positions.TryGetValue(securityCode, out var list))
            {
                foreach (Position position in list)
                {
                    position.Revalue(security);
                    TradeClient.Instance.PushPosition(position);
                }
            }
        }

        /// <summary>
        /// Single funnel for exceptions. The handlers below catch their failures and log them here
        /// instead of letting them escape back into Lua.
        /// </summary>
        private static void LogError(Exception exception)
        {
            Logger.LogError(exception);
        }

        /// <summary>
        /// Runs when the script starts. It wraps the callback Lua state, resets both flags, then
        /// reads the working folder, the connection state and the version. Each read has its own
        /// try, so a failure leaves that value at its default and the other reads still run.
        /// Connect is called in every case. Returning 0 tells Lua that the function pushed no
        /// results, and the same holds for every registered function here.
        /// </summary>
        private static int OnInit(nint luaState)
        {
            _callbackLua = new LuaContext(luaState);
            _stopped = false;
            _isVersion8 = false;
            // These defaults reach Connect when the matching read below fails: an empty path and a
            // disconnected state.
            string path = "";
            bool isConnected = false;
            try
            {
                // Results come back through Lua globals: the snippet assigns a global and the
                // indexer reads it. Every terminal query in this class uses this pattern.
                _callbackLua.DoString("quik_path = getWorkingFolder()");
                path = (string)_callbackLua["quik_path"];
            }
            catch (Exception ex)
            {
                LogError(ex);
            }
            try
            {
                _callbackLua.DoString("quik_connected = isConnected()");
                // Lua numbers arrive as double. 1.0 casts to 1 and counts as connected, and any
                // other value, including 0, counts as not connected.
                isConnected = (int)(double)_callbackLua["quik_connected"] == 1;
            }
            catch (Exception ex)
            {
                LogError(ex);
            }
            try
            {
                _callbackLua.DoString("quik_version = getInfoParam(\"VERSION\")");
                // Indexing [0] throws on an empty version string. The catch logs it and the flag
                // stays false.
                _isVersion8 = ((string)_callbackLua["quik_version"])[0] == '8';
            }
            catch (Exception ex)
            {
                LogError(ex);
            }
            TradeClient.Instance.Connect(path, isConnected);
            return 0;
        }

        /// <summary>
        /// Disconnect runs first. Then the flag is set that lets Main leave its loop. The callback
        /// context is disposed last, after the two steps that do not need it.
        /// </summary>
        private static int OnStop(nint luaState)
        {
            TradeClient.Instance.Disconnect();
            _stopped = true;
            _callbackLua.Dispose();
            return 0;
        }

        /// <summary>
        /// Forwards the connection event without reading anything from the Lua stack.
        /// </summary>
        private static int OnConnected(nint luaState)
        {
            TradeClient.Instance.NotifyConnected();
            return 0;
        }

        /// <summary>
        /// Counterpart of OnConnected. It passes the disconnect on without reading any arguments.
        /// </summary>
        private static int OnDisconnected(nint luaState)
        {
            TradeClient.Instance.NotifyDisconnected();
            return 0;
        }

        /// <summary>
        /// Turns a futures limit row into a Portfolio keyed by trading account. Only rows with
        /// limit_type 0 are pushed; other rows return early inside the lock. FreeMargin is the
        /// limit minus the used amount: cbplimit 100000 and cbplused 25000 give 75000.
        /// </summary>
        private static int OnFuturesLimitChange(nint luaState)
        {
            lock (SyncRoot)
            {
                try
                {
                    using LuaTable table = new LuaTable(LuaApi.Ref(luaState, 1), _callbackLua);
                    if ((int)(double)table["limit_type"] != 0)
                    {
                        return 0;
                    }
                    string account = (string)table["trdaccid"];
                    string currency = (string)table["currcode"];
                    // The currency code SUR is reported as RUR. Every other code passes through
                    // unchanged.
                    if (currency == "SUR")
                    {
                        currency = "RUR";
                    }
                    // These fields are unboxed straight to double. A missing field makes the cast
                    // throw, the catch logs it, and nothing is pushed for that row.
                    double limit = (double)table["cbplimit"];
                    double used = (double)table["cbplused"];
                    Portfolio balance = new Portfolio
                    {
                        PortfolioId = account,
                        Name = account,
                        Currency = currency,
                        Balance = limit,
                        UsedMargin = used,
                        FreeMargin = limit - used,
                        UnrealizedPnl = (double)table["varmargin"],
                        Commission = (double)table["ts_comission"],
                        ClientCode = account
                    };
                    TradeClient.Instance.PushPortfolio(balance);
                }
                catch (Exception ex)
                {
                    LogError(ex);
                }
                return 0;
            }
        }

        /// <summary>
        /// Builds a Position with id "{sec_code}_{trdaccid}", so repeated reports for one contract
        /// and account replace each other in FuturesPositions. A zero net position skips the price
        /// lookup, because UpdatePosition drops it. It is still pushed to TradeClient.
        /// </summary>
        private static int OnFuturesClientHolding(nint luaState)
        {
            lock (SyncRoot)
            {
                try
                {
                    using LuaTable table = new LuaTable(LuaApi.Ref(luaState, 1), _callbackLua);
                    string securityCode = (string)table["sec_code"];
                    string account = (string)table["trdaccid"];
                    // totalnet arrives as a double and is truncated to int. UpdatePosition treats
                    // zero as no open position.
                    int totalNet = (int)(double)table["totalnet"];
                    double averagePrice = (double)table["avrposnprice"];
                    Position position = new Position
                    {
                        PositionId = $"{securityCode}_{account}",
                        Symbol = securityCode,
                        Account = account,
                        Quantity = totalNet,
                        AvgPrice = averagePrice,
                        FutPosition = true,
                        ClientCode = account
                    };
                    if (totalNet != 0)
                    {
                        // Five parameters are read from the SPBFUT class for this security, all
                        // through the same global. Each Convert must therefore run before the next
                        // DoString overwrites param.
                        _callbackLua.DoString("param = getParamEx(\"SPBFUT\", \"" + securityCode + "\", \"SEC_PRICE_STEP\").param_value");
                        double priceStep = Convert.ToDouble(_callbackLua["param"], Culture);
                        _callbackLua.DoString("param = getParamEx(\"SPBFUT\", \"" + securityCode + "\", \"STEPPRICE\").param_value");
                        double stepPrice = Convert.ToDouble(_callbackLua["param"], Culture);
                        _callbackLua.DoString("param = getParamEx(\"SPBFUT\", \"" + securityCode + "\", \"BID\").param_value");
                        double bid = Convert.ToDouble(_callbackLua["param"], Culture);
                        _callbackLua.DoString("param = getParamEx(\"SPBFUT\", \"" + securityCode + "\", \"OFFER\").param_value");
                        double offer = Convert.ToDouble(_callbackLua["param"], Culture);
                        _callbackLua.DoString("param = getParamEx(\"SPBFUT\", \"" + securityCode + "\", \"PREVPRICE\").param_value");
                        double previousPrice = Convert.ToDouble(_callbackLua["param"], Culture);
                        position.RevalueManual(bid, offer, previousPrice, priceStep, stepPrice);
                    }
                    // The position is stored before it is pushed, so the next OnParam for this
                    // contract revalues it through UpdatePositionPrices.
                    UpdatePosition(FuturesPositions, position);
                    TradeClient.Instance.PushPosition(position);
                }
                catch (Exception ex)
                {
                    LogError(ex);
                }
                return 0;
            }
        }

        /// <summary>
        /// Turns a money limit row into a Portfolio keyed by client, limit kind and currency, so
        /// each limit kind for one client and currency is a separate balance. Example: client C1,
        /// kind 2 and currency SUR give id "C1_2_SUR", while Currency becomes RUR. FreeMargin is
        /// currentbal minus locked.
        /// </summary>
        private static int OnMoneyLimit(nint luaState)
        {
            lock (SyncRoot)
            {
                try
                {
                    using LuaTable table = new LuaTable(LuaApi.Ref(luaState, 1), _callbackLua);
                    // A negative limit_kind stops the handler before any other field is read or
                    // anything is pushed.
                    int limitKind = (int)(double)table["limit_kind"];
                    if (limitKind < 0)
                    {
                        return 0;
                    }
                    string clientCode = (string)table["client_code"];
                    string currency = (string)table["currcode"];
                    // The id is built before the SUR rename below, so it keeps the currency code
                    // as the terminal sent it.
                    string balanceId = $"{clientCode}_{limitKind}_{currency}";
                    if (currency == "SUR")
                    {
                        currency = "RUR";
                    }
                    // leverage arrives as a Lua number and is truncated to int, so 2.0 becomes 2.
                    int leverage = (int)(double)table["leverage"];
                    double currentBalance = (double)table["currentbal"];
                    double locked = (double)table["locked"];
                    Portfolio balance = new Portfolio
                    {
                        PortfolioId = balanceId,
                        Name = clientCode,
                        Currency = currency,
                        Balance = currentBalance,
                        UsedMargin = locked,
                        FreeMargin = currentBalance - locked,
                        Register = limitKind,
                        Leverage = leverage,
                        ClientCode = clientCode
                    };
                    TradeClient.Instance.PushPortfolio(balance);
                }
                catch (Exception ex)
                {
                    LogError(ex);
                }
                return 0;
            }
        }

        /// <summary>
        /// Turns a depo limit row into a Position with id
        /// "{sec_code}_{trdaccid}_{client_code}_{limit_kind}". Each limit kind is therefore tracked
        /// separately, even for the same security and account. Rows with a negative kind are
        /// skipped before any other field is read. currentbal becomes the quantity after truncation
        /// to int, so 150.0 gives 150, and zero removes the entry through UpdatePosition.
        /// </summary>
        private static int OnDepoLimit(nint luaState)
        {
            lock (SyncRoot)
            {
                try
                {
                    using LuaTable table = new LuaTable(LuaApi.Ref(luaState, 1), _callbackLua);
                    int limitKind = (int)(double)table["limit_kind"];
                    if (limitKind < 0)
                    {
                        return 0;
                    }
                    string securityCode = (string)table["sec_code"];
                    string account = (string)table["trdaccid"];
                    string clientCode = (string)table["client_code"];
                    Position position = new Position
                    {
                        PositionId = $"{securityCode}_{account}_{clientCode}_{limitKind}",
                        Symbol = securityCode,
                        Account = account,
                        Register = limitKind,
                        Quantity = (int)(double)table["currentbal"],
                        AvgPrice = (double)table["awg_position_price"],
                        ClientCode = clientCode
                    };
                    UpdatePosition(DepoPositions, position);
                    TradeClient.Instance.PushPosition(position);
                }
                catch (Exception ex)
                {
                    LogError(ex);
                }
                return 0;
            }
        }

        /// <summary>
        /// Turns one anonymous trade into a MarketTick with id "{sec_code}_{class_code}". Bit value
        /// 2 in flags selects buy and its absence selects sell: flags 2 or 3 give SideBuy, and 0 or
        /// 1 give SideSell. The tick is pushed first and then cached.
        /// </summary>
        private static int OnAllTrade(nint luaState)
        {
            lock (SyncRoot)
            {
                try
                {
                    using LuaTable table = new LuaTable(LuaApi.Ref(luaState, 1), _callbackLua);
                    int flags = (int)(double)table["flags"];
                    string securityCode = (string)table["sec_code"];
                    string classCode = (string)table["class_code"];
                    MarketTick tick = new MarketTick
                    {
                        SymbolId = securityCode + "_" + classCode,
                        Price = (double)table["price"],
                        Size = (int)(double)table["qty"],
                        Side = ((flags & 2) == 2) ? MarketTick.SideBuy : MarketTick.SideSell,
                        OpenInterest = (int)(double)table["open_interest"]
                    };
                    // The nested datetime table is a separate reference. It is disposed at the end
                    // of this block, independently of the outer table.
                    using (LuaTable dateTable = (LuaTable)table["datetime"])
                    {
                        int year = (int)(double)dateTable["year"];
                        int month = (int)(double)dateTable["month"];
                        int day = (int)(double)dateTable["day"];
                        int hour = (int)(double)dateTable["hour"];
                        int minute = (int)(double)dateTable["min"];
                        int second = (int)(double)dateTable["sec"];
                        int mcs = (int)(double)dateTable["mcs"];
                        // mcs holds microseconds, and one microsecond is ten DateTime ticks. So
                        // mcs 250 adds 2500 ticks, which is 0.25 ms. Sub-second precision comes
                        // only from mcs; no millisecond field is read here.
                        tick.Time = new DateTime(year, month, day, hour, minute, second).AddTicks(mcs * 10);
                    }
                    TradeClient.Instance.PushTick(tick);
                    TradeClient.Instance.CacheTick(tick);
                }
                catch (Exception ex)
                {
                    LogError(ex);
                }
                return 0;
            }
        }

        /// <summary>
        /// OnQuote receives the class code and security code as plain string arguments rather than
        /// a table, so it reads them straight from the stack. Symbols without a quote registration
        /// are dropped before any Lua call, so only registered books are read and pushed.
        /// </summary>
        private static int OnQuote(nint luaState)
        {
            lock (SyncRoot)
            {
                try
                {
                    string classCode = LuaApi.ToString(luaState, 1);
                    string securityCode = LuaApi.ToString(luaState, 2);
                    string symbolId = securityCode + "_" + classCode;
                    if (!TradeClient.Instance.IsQuotesRegistered(symbolId))
                    {
                        return 0;
                    }
                    // getQuoteLevel2 returns the current book. A nil result, read back as null,
                    // ends the handler with nothing pushed.
                    _callbackLua.DoString("quotes = getQuoteLevel2(\"" + classCode + "\", \"" + securityCode + "\")");
                    object quotes = _callbackLua["quotes"];
                    if (quotes == null)
                    {
                        return 0;
                    }
                    // depth starts empty. If reading any level throws, the partly filled object is
                    // discarded and nothing is pushed.
                    DomData depth = new DomData
                    {
                        SymbolId = symbolId
                    };
                    using (LuaTable quotesTable = (LuaTable)quotes)
                    {
                        int bidCount = (int)Convert.ToDouble(quotesTable["bid_count"], Culture);
                        int offerCount = (int)Convert.ToDouble(quotesTable["offer_count"], Culture);
                        // Levels are read from index 1 up to the count, because Lua arrays start
                        // at 1. Bids get Side 0 and offers get Side 1, all in one Quotes list with
                        // bids first. Each level table is disposed right after it is read.
                        using (LuaTable bids = (LuaTable)quotesTable["bid"])
                        {
                            for (int i = 1; i <= bidCount; i++)
                            {
                                using LuaTable level = (LuaTable)bids.GetValue(i);
                                depth.Quotes.Add(new QuoteLevel
                                {
                                    Price = Convert.ToDouble(level["price"], Culture),
                                    Size = (int)Convert.ToDouble(level["quantity"], Culture),
                                    Side = 0
                                });
                            }
                        }
                        using LuaTable offers = (LuaTable)quotesTable["offer"];
                        for (int j = 1; j <= offerCount; j++)
                        {
                            using LuaTable level = (LuaTable)offers.GetValue(j);
                            depth.Quotes.Add(new QuoteLevel
                            {
                                Price = Convert.ToDouble(level["price"], Culture),
                                Size = (int)Convert.ToDouble(level["quantity"], Culture),
                                Side = 1
                            });
                        }
                    }
                    TradeClient.Instance.PushDom(depth);
                }
                catch (Exception ex)
                {
                    LogError(ex);
                }
                return 0;
            }
        }

        /// <summary>
        /// Passes the class and security codes from the stack to UpdateSecurityParams with the
        /// callback context. Main calls the same method with its own context when a security is
        /// newly registered.
        /// </summary>
        private static int OnParam(nint luaState)
        {
            lock (SyncRoot)
            {
                try
                {
                    string classCode = LuaApi.ToString(luaState, 1);
                    string securityCode = LuaApi.ToString(luaState, 2);
                    UpdateSecurityParams(_callbackLua, classCode, securityCode);
                }
                catch (Exception ex)
                {
                    LogError(ex);
                }
                return 0;
            }
        }

        /// <summary>
        /// Builds a SecurityInfo for a registered symbol from getParamEx reads grouped by class
        /// code. Derivative classes add margin, price limits and open interest. The listed trading
        /// classes add book and volume figures. Index classes read index values, while every other
        /// class reads last, high, low, open and previous price. Option classes add volatility and
        /// theoretical price. Any failed read or conversion aborts the whole update, so nothing is
        /// pushed. The return value is always 0.
        /// </summary>
        private static int UpdateSecurityParams(LuaContext lua, string classCode, string securityCode)
        {
            lock (SyncRoot)
            {
                try
                {
                    string symbolId = securityCode + "_" + classCode;
                    // Unregistered symbols return before any getParamEx call.
                    if (!TradeClient.Instance.IsSecurityRegistered(symbolId))
                    {
                        return 0;
                    }
                    SecurityInfo security = new SecurityInfo
                    {
                        SymbolId = symbolId
                    };
                    // Margin values, price limits and open interest are read only for these three
                    // derivative classes.
                    if (classCode == "SPBFUT" || classCode == "SPBOPT" || classCode == "OPTW")
                    {
                        lua.DoString("param = getParamEx(\"" + classCode + "\", \"" + securityCode + "\", \"BUYDEPO\").param_value");
                        security.BuyGo = Convert.ToDouble(lua["param"], Culture);
                        lua.DoString("param = getParamEx(\"" + classCode + "\", \"" + securityCode + "\", \"SELLDEPO\").param_value");
                        security.SellGo = Convert.ToDouble(lua["param"], Culture);
                        lua.DoString("param = getParamEx(\"" + classCode + "\", \"" + securityCode + "\", \"PRICEMAX\").param_value");
                        security.PriceMax = Convert.ToDouble(lua["param"], Culture);
                        lua.DoString("param = getParamEx(\"" + classCode + "\", \"" + securityCode + "\", \"PRICEMIN\").param_value");
                        security.PriceMin = Convert.ToDouble(lua["param"], Culture);
                        lua.DoString("param = getParamEx(\"" + classCode + "\", \"" + securityCode + "\", \"NUMCONTRACTS\").param_value");
                        // NUMCONTRACTS is converted through double and truncated to long, so
                        // "12345.0" gives 12345.
                        security.OpenInterest = (long)Convert.ToDouble(lua["param"], Culture);
                    }
                    // The three derivative classes and the listed stock and currency classes get
                    // the book counts, last size, today's volume and trade count.
                    if (classCode == "SPBFUT" || classCode == "SPBOPT" || classCode == "OPTW" || classCode == "TQBR" || classCode == "TQDE" || classCode == "TQPI" || classCode == "FQBR" || classCode == "FQDE" || classCode == "CETS" || classCode == "SPBXM" || classCode == "SPBRU_USD" || classCode == "SPBRU")
                    {
                        lua.DoString("param = getParamEx(\"" + classCode + "\", \"" + securityCode + "\", \"BID\").param_value");
                        security.BidPrice = Convert.ToDouble(lua["param"], Culture);
                        lua.DoString("param = getParamEx(\"" + classCode + "\", \"" + securityCode + "\", \"BIDDEPTH\").param_value");
                        security.BidSize = (int)Convert.ToDouble(lua["param"], Culture);
                        lua.DoString("param = getParamEx(\"" + classCode + "\", \"" + securityCode + "\", \"BidDepthT\").param_value");
                        security.BidDepthTotal = (int)Convert.ToDouble(lua["param"], Culture);
                        lua.DoString("param = getParamEx(\"" + classCode + "\", \"" + securityCode + "\", \"NumBids\").param_value");
                        security.NumBids = (int)Convert.ToDouble(lua["param"], Culture);
                        lua.DoString("param = getParamEx(\"" + classCode + "\", \"" + securityCode + "\", \"OFFER\").param_value");
                        security.AskPrice = Convert.ToDouble(lua["param"], Culture);
                        lua.DoString("param = getParamEx(\"" + classCode + "\", \"" + securityCode + "\", \"OFFERDEPTH\").param_value");
                        security.AskSize = (int)Convert.ToDouble(lua["param"], Culture);
                        lua.DoString("param = getParamEx(\"" + classCode + "\", \"" + securityCode + "\", \"OfferDepthT\").param_value");
                        security.OfferDepthTotal = (int)Convert.ToDouble(lua["param"], Culture);
                        lua.DoString("param = getParamEx(\"" + classCode + "\", \"" + securityCode + "\", \"NumOffers\").param_value");
                        security.NumOffers = (int)Convert.ToDouble(lua["param"], Culture);
                        lua.DoString("param = getParamEx(\"" + classCode + "\", \"" + securityCode + "\", \"QTY\").param_value");
                        security.LastSize = (int)Convert.ToDouble(lua["param"], Culture);
                        lua.DoString("param = getParamEx(\"" + classCode + "\", \"" + securityCode + "\", \"VOLTODAY\").param_value");
                        security.Volume = (long)Convert.ToDouble(lua["param"], Culture);
                        lua.DoString("param = getParamEx(\"" + classCode + "\", \"" + securityCode + "\", \"NUMTRADES\").param_value");
                        security.Trades = (long)Convert.ToDouble(lua["param"], Culture);
                    }
                    // Index classes fill the last, high, low, open and close prices from
                    // index-specific parameters and skip VALTODAY and TIME. Every other class
                    // takes the else branch.
                    if (classCode == "INDX" || classCode == "RTSIDX")
                    {
                        lua.DoString("param = getParamEx(\"" + classCode + "\", \"" + securityCode + "\", \"CURRENTVALUE\").param_value");
                        security.LastPrice = Convert.ToDouble(lua["param"], Culture);
                        lua.DoString("param = getParamEx(\"" + classCode + "\", \"" + securityCode + "\", \"MAX\").param_value");
                        security.HighPrice = Convert.ToDouble(lua["param"], Culture);
                        lua.DoString("param = getParamEx(\"" + classCode + "\", \"" + securityCode + "\", \"MIN\").param_value");
                        security.LowPrice = Convert.ToDouble(lua["param"], Culture);
                        lua.DoString("param = getParamEx(\"" + classCode + "\", \"" + securityCode + "\", \"OPENVALUE\").param_value");
                        security.OpenPrice = Convert.ToDouble(lua["param"], Culture);
                        lua.DoString("param = getParamEx(\"" + classCode + "\", \"" + securityCode + "\", \"LASTVALUE\").param_value");
                        security.ClosePrice = Convert.ToDouble(lua["param"], Culture);
                    }
                    else
                    {
                        // VALTODAY is truncated to long, so any fractional part is dropped:
                        // 1234.56 gives 1234.
                        lua.DoString("param = getParamEx(\"" + classCode + "\", \"" + securityCode + "\", \"VALTODAY\").param_value");
                        security.Value = (long)Convert.ToDouble(lua["param"], Culture);
                        lua.DoString("param = getParamEx(\"" + classCode + "\", \"" + securityCode + "\", \"LAST\").param_value");
                        security.LastPrice = Convert.ToDouble(lua["param"], Culture);
                        lua.DoString("param = getParamEx(\"" + classCode + "\", \"" + securityCode + "\", \"TIME\").param_value");
                        // TIME is parsed as HHmmss.ffffff, for example "101530.000000". If parsing
                        // fails LastTime is left unset rather than throwing.
                        if (DateTime.TryParseExact((string)lua["param"], "HHmmss.ffffff", Culture, DateTimeStyles.None, out var time))
                        {
                            security.LastTime = time;
                        }
                        lua.DoString("param = getParamEx(\"" + classCode + "\", \"" + securityCode + "\", \"HIGH\").param_value");
                        security.HighPrice = Convert.ToDouble(lua["param"], Culture);
                        lua.DoString("param = getParamEx(\"" + classCode + "\", \"" + securityCode + "\", \"LOW\").param_value");
                        security.LowPrice = Convert.ToDouble(lua["param"], Culture);
                        // For the three derivative classes, OpenPrice comes from CLPRICE instead
                        // of OPEN.
                        if (classCode == "SPBFUT" || classCode == "SPBOPT" || classCode == "OPTW")
                        {
                            lua.DoString("param = getParamEx(\"" + classCode + "\", \"" + securityCode + "\", \"CLPRICE\").param_value");
                            security.OpenPrice = Convert.ToDouble(lua["param"], Culture);
                        }
                        else
                        {
                            lua.DoString("param = getParamEx(\"" + classCode + "\", \"" + securityCode + "\", \"OPEN\").param_value");
                            security.OpenPrice = Convert.ToDouble(lua["param"], Culture);
                        }
                        lua.DoString("param = getParamEx(\"" + classCode + "\", \"" + securityCode + "\", \"PREVPRICE\").param_value");
                        security.ClosePrice = Convert.ToDouble(lua["param"], Culture);
                    }
                    if (classCode == "SPBOPT" || classCode == "OPTW")
                    {
                        lua.DoString("param = getParamEx(\"" + classCode + "\", \"" + securityCode + "\", \"VOLATILITY\").param_value");
                        security.Volatility = Convert.ToDouble(lua["param"], Culture);
                        lua.DoString("param = getParamEx(\"" + classCode + "\", \"" + securityCode + "\", \"THEORPRICE\").param_value");
                        security.TheoreticalPrice = Convert.ToDouble(lua["param"], Culture);
                    }
                    // Position prices are refreshed before PushSecurity publishes the security, and only
                    // for classes that hold depo positions.
                    if (classCode == "TQBR" || classCode == "TQDE" || classCode == "TQPI" || classCode == "FQBR" || classCode == "FQDE" || classCode == "CETS" || classCode == "SPBXM" || classCode == "SPBRU_USD" || classCode == "SPBRU")
                    {
                        UpdatePositionPrices(DepoPositions, securityCode, security);
                    }
                    if (classCode == "SPBFUT")
                    {
                        // The price step and step price go into AuxiliaryValue2 and
                        // AuxiliaryValue1 before UpdatePositionPrices runs. They are therefore
                        // already set on the security passed to each Revalue.
                        lua.DoString("param = getParamEx(\"SPBFUT\", \"" + securityCode + "\", \"SEC_PRICE_STEP\").param_value");
                        security.AuxiliaryValue2 = Convert.ToDouble(lua["param"], Culture);
                        lua.DoString("param = getParamEx(\"SPBFUT\", \"" + securityCode + "\", \"STEPPRICE\").param_value");
                        security.AuxiliaryValue1 = Convert.ToDouble(lua["param"], Culture);
                        UpdatePositionPrices(FuturesPositions, securityCode, security);
                    }
                    lua.DoString("param = getParamEx(\"" + classCode + "\", \"" + securityCode + "\", \"LASTCHANGE\").param_value");
                    // LASTCHANGE is divided by 100, so 2.5 becomes 0.025 in Change. CHANGE is
                    // stored in NetChange as read.
                    security.Change = Convert.ToDouble(lua["param"], Culture) / 100.0;
                    lua.DoString("param = getParamEx(\"" + classCode + "\", \"" + securityCode + "\", \"CHANGE\").param_value");
                    security.NetChange = Convert.ToDouble(lua["param"], Culture);
                    lua.DoString("param = getParamEx(\"" + classCode + "\", \"" + securityCode + "\", \"TRADINGSTATUS\").param_value");
                    security.TradingStatus = Convert.ToDouble(lua["param"], Culture);
                    // PushSecurity runs only after every read above has succeeded. An exception
                    // anywhere earlier skips it and is logged.
                    TradeClient.Instance.PushSecurity(security);
                }
                catch (Exception ex)
                {
                    LogError(ex);
                }
                return 0;
            }
        }

        /// <summary>
        /// Turns a terminal date table with fields year, month, day, hour, min, sec and ms into a
        /// DateTime with millisecond precision. The method takes ownership of the table and
        /// disposes it, so callers pass a freshly read table inline and do not use it afterwards.
        /// Values outside DateTime's ranges make the constructor throw, and the caller's catch
        /// receives the exception.
        /// </summary>
        private static DateTime ReadDateTime(LuaTable table)
        {
            using (table)
            {
                int year = (int)(double)table["year"];
                int month = (int)(double)table["month"];
                int day = (int)(double)table["day"];
                int hour = (int)(double)table["hour"];
                int minute = (int)(double)table["min"];
                int second = (int)(double)table["sec"];
                int millisecond = (int)(double)table["ms"];
                return new DateTime(year, month, day, hour, minute, second, millisecond);
            }
        }

        /// <summary>
        /// Turns one of the account's own trades into a Trade. trade_num and order_num are read
        /// with GetInteger rather than the double cast used for the other numbers. Bit value 4 in
        /// flags marks a sell: flags 4 or 5 give SideSell, and 0 or 1 give SideBuy.
        /// </summary>
        private static int OnTrade(nint luaState)
        {
            lock (SyncRoot)
            {
                try
                {
                    using LuaTable table = new LuaTable(LuaApi.Ref(luaState, 1), _callbackLua);
                    int flags = (int)(double)table["flags"];
                    string securityCode = (string)table["sec_code"];
                    string classCode = (string)table["class_code"];
                    Trade trade = new Trade
                    {
                        TradeId = (long)table.GetInteger("trade_num"),
                        OrderId = (long)table.GetInteger("order_num"),
                        SymbolId = securityCode + "_" + classCode,
                        AccountId = (string)table["account"],
                        Price = (double)table["price"],
                        Quantity = (int)(double)table["qty"],
                        Side = (((flags & 4) != 4) ? Trade.SideBuy : Trade.SideSell),
                        Commission = (double)table["exchange_comission"],
                        ClientCode = (string)table["client_code"],
                        Uid = (int)(double)table["uid"],
                        Time = ReadDateTime((LuaTable)table["datetime"])
                    };
                    TradeClient.Instance.PushTrade(trade);
                }
                catch (Exception ex)
                {
                    LogError(ex);
                }
                return 0;
            }
        }

        /// <summary>
        /// Turns an order row into an Order. Type is 2 when flags has bit value 8, and 1 otherwise;
        /// the side uses bit value 4 as in OnTrade. State follows the first set bit: bit 1 gives 1,
        /// otherwise bit 2 gives 2, otherwise 3. Examples: flags 5 gives State 1 and SideSell,
        /// flags 2 gives State 2 and SideBuy, and flags 0 gives State 3 and SideBuy.
        /// </summary>
        private static int OnOrder(nint luaState)
        {
            lock (SyncRoot)
            {
                try
                {
                    using LuaTable table = new LuaTable(LuaApi.Ref(luaState, 1), _callbackLua);
                    int flags = (int)(double)table["flags"];
                    string securityCode = (string)table["sec_code"];
                    string classCode = (string)table["class_code"];
                    // TransId is truncated from a Lua number, while OrderId is read through
                    // GetInteger.
                    Order order = new Order
                    {
                        TransId = (long)(double)table["trans_id"],
                        OrderId = (long)table.GetInteger("order_num"),
                        SymbolId = securityCode + "_" + classCode,
                        AccountId = (string)table["account"],
                        Type = (((flags & 8) == 8) ? 2 : 1),
                        Price = (double)table["price"],
                        Quantity = (int)(double)table["qty"],
                        DisplayQty = (int)(double)table["visible"],
                        Remaining = (int)(double)table["balance"],
                        Side = (((flags & 4) != 4) ? Order.SideBuy : Order.SideSell),
                        ClientCode = (string)table["client_code"],
                        Uid = (int)(double)table["uid"],
                        Time = ReadDateTime((LuaTable)table["datetime"]),
                        WithdrawTime = ReadDateTime((LuaTable)table["withdraw_datetime"])
                    };
                    if ((flags & 1) == 1)
                    {
                        order.State = 1;
                    }
                    else if ((flags & 2) == 2)
                    {
                        order.State = 2;
                    }
                    else if ((flags & 2) != 2 && (flags & 1) != 1)
                    {
                        order.State = 3;
                    }
                    TradeClient.Instance.PushOrder(order);
                }
                catch (Exception ex)
                {
                    LogError(ex);
                }
                return 0;
            }
        }

        /// <summary>
        /// Turns a stop order row into an Order. Type starts at 3 and State uses the same flag rule
        /// as OnOrder. stop_order_type 1 sets Type 4 with StopPrice from condition_price. Type 9
        /// takes StopPrice from condition_price2 and TakePrice from condition_price, with Type 4
        /// when Price is positive and 3 otherwise. Any other type keeps Type 3 with no StopPrice.
        /// Time is built from the orderdate and ordertime numbers rather than from a date table.
        /// </summary>
        private static int OnStopOrder(nint luaState)
        {
            lock (SyncRoot)
            {
                try
                {
                    using LuaTable table = new LuaTable(LuaApi.Ref(luaState, 1), _callbackLua);
                    int flags = (int)(double)table["flags"];
                    string securityCode = (string)table["sec_code"];
                    string classCode = (string)table["class_code"];
                    Order order = new Order
                    {
                        TransId = (long)(double)table["trans_id"],
                        OrderId = (long)table.GetInteger("order_num"),
                        SymbolId = securityCode + "_" + classCode,
                        AccountId = (string)table["account"],
                        Type = 3,
                        Price = (double)table["price"],
                        Quantity = (int)(double)table["qty"],
                        Remaining = (int)(double)table["balance"],
                        Side = (((flags & 4) != 4) ? Order.SideBuy : Order.SideSell),
                        ClientCode = (string)table["client_code"],
                        Uid = (int)(double)table["uid"],
                        WithdrawTime = ReadDateTime((LuaTable)table["withdraw_datetime"])
                    };
                    if ((flags & 1) == 1)
                    {
                        order.State = 1;
                    }
                    else if ((flags & 2) == 2)
                    {
                        order.State = 2;
                    }
                    else if ((flags & 2) != 2 && (flags & 1) != 1)
                    {
                        order.State = 3;
                    }
                    int stopOrderType = (int)(double)table["stop_order_type"];
                    if (stopOrderType == 1)
                    {
                        order.Type = 4;
                        order.StopPrice = (double)table["condition_price"];
                    }
                    else if (stopOrderType == 9)
                    {
                        order.Type = ((order.Price > 0.0) ? 4 : 3);
                        order.StopPrice = (double)table["condition_price2"];
                        order.TakePrice = (double)table["condition_price"];
                    }
                    // orderdate is split as yyyyMMdd and ordertime as HHmmss, by dividing by 10000
                    // and then by 100. Time example: 93005 gives hour 9 with remainder 3005, then
                    // minute 30 and second 5.
                    long orderDate = (long)(double)table["orderdate"];
                    long orderTime = (long)(double)table["ordertime"];
                    long year = orderDate / 10000;
                    long day = orderDate - year * 10000;
                    long month = day / 100;
                    day -= month * 100;
                    long hour = orderTime / 10000;
                    long second = orderTime - hour * 10000;
                    long minute = second / 100;
                    second -= minute * 100;
                    order.Time = new DateTime((int)year, (int)month, (int)day, (int)hour, (int)minute, (int)second);
                    TradeClient.Instance.PushStopOrder(order);
                }
                catch (Exception ex)
                {
                    LogError(ex);
                }
                return 0;
            }
        }

        /// <summary>
        /// Handles a transaction reply only when its table has an order_num. Status 3 counts as
        /// success: ServerError is false and OrderId carries order_num. Any other status sets
        /// ServerError and leaves OrderId at 0. result_msg is passed on in both cases.
        /// </summary>
        private static int OnTransReply(nint luaState)
        {
            lock (SyncRoot)
            {
                try
                {
                    using (LuaTable table = new LuaTable(LuaApi.Ref(luaState, 1), _callbackLua))
                    {
                        // Replies without an order_num push nothing.
                        if (table["order_num"] != null)
                        {
                            int status = (int)(double)table["status"];
                            TransReply reply = new TransReply
                            {
                                TransId = (long)(double)table["trans_id"],
                                ServerError = (status != 3),
                                ServerMsg = (string)table["result_msg"],
                                OrderId = ((status == 3) ? (long)table.GetInteger("order_num") : 0L)
                            };
                            TradeClient.Instance.PushTransReply(reply);
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogError(ex);
                }
                return 0;
            }
        }

        /// <summary>
        /// Backslashes are escaped before quotes, so the backslash added for a quote is not
        /// doubled: a"b\c becomes a\"b\\c. A null value returns null, which the string
        /// concatenation in BuildTransactionScript writes as an empty string.
        /// </summary>
        private static string EscapeLuaString(string value)
        {
            return value?.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        /// <summary>
        /// Builds a Lua script that fills table t and calls sendTransaction. The value of Command picks
        /// the action: 1 new order, 2 new stop order, 3 cancel order, 4 cancel stop order.
        /// </summary>
        private static string BuildTransactionScript(QuikTransaction order, LuaContext lua)
        {
            // TRANS_ID, CLASSCODE and SECCODE begin every transaction, and the switch adds the
            // rest. TransId is formatted with F0, so no decimal part appears: 42 becomes "42".
            Dictionary<string, string> fields = new Dictionary<string, string>
            {
                { "TRANS_ID", order.TransId.ToString("F0") },
                { "CLASSCODE", order.SecClass },
                { "SECCODE", order.SecSymbol }
            };
            // orderType starts as limit; only OrderType 1 can change it.
            string orderType = "L";
            // For derivatives a market intent is sent as a limit at the exchange price bound,
            // PRICEMAX for buys and PRICEMIN for sells. The exception is a stop order (Command 2),
            // which gets type M and price 0. Other classes simply use type M.
            if (order.OrderType == 1)
            {
                if (order.SecClass == "SPBFUT" || order.SecClass == "SPBOPT" || order.SecClass == "OPTW")
                {
                    // A market stop in a derivative class gets price 0 and type M. The stop branch
                    // below turns that into a market stop-limit.
                    if (order.Command == 2)
                    {
                        order.Price = 0.0;
                        orderType = "M";
                    }
                    else if (order.Side == 0)
                    {
                        // The price bound is written into order.Price on the passed object itself,
                        // so the caller's QuikTransaction changes as a side effect.
                        lua.DoString("price_max = getParamEx(\"" + order.SecClass + "\", \"" + order.SecSymbol + "\", \"PRICEMAX\").param_value");
                        order.Price = Convert.ToDouble(lua["price_max"], Culture);
                    }
                    else
                    {
                        lua.DoString("price_min = getParamEx(\"" + order.SecClass + "\", \"" + order.SecSymbol + "\", \"PRICEMIN\").param_value");
                        order.Price = Convert.ToDouble(lua["price_min"], Culture);
                    }
                }
                else
                {
                    orderType = "M";
                }
            }
            switch (order.Command)
            {
                case 1:
                    // Good-till-cancelled new orders in the derivative classes use a separate
                    // field set with localized names and carry an expiration date. All other new
                    // orders use the standard ACCOUNT, CLIENT_CODE, TYPE, OPERATION, PRICE and
                    // QUANTITY fields.
                    if (order.Gtc && (order.SecClass == "SPBFUT" || order.SecClass == "SPBOPT" || order.SecClass == "OPTW"))
                    {
                        lua.DoString("exp_date = getParamEx(\"" + order.SecClass + "\", \"" + order.SecSymbol + "\", \"EXPDATE\").param_value");
                        string expirationDate = (string)lua["exp_date"];
                        // The first eight characters of EXPDATE are kept, and an explicit ExpDate date
                        // overrides them.
                        expirationDate = expirationDate.Substring(0, 8);
                        if (order.ExpDate != DateTime.MinValue)
                        {
                            expirationDate = order.ExpDate.ToString("yyyyMMdd");
                        }
                        // SECCODE is removed because this variant carries the security code in its
                        // own field, added below. TRANS_ID and CLASSCODE stay.
                        fields.Remove("SECCODE");
                        fields.Add("ACTION", "Ввод заявки");
                        fields.Add("Класс", order.SecClass);
                        fields.Add("Инструмент", order.SecSymbol);
                        fields.Add("Торговый счет", order.Account);
                        fields.Add("Тип", (orderType == "L") ? "Лимитированная" : "Рыночная");
                        fields.Add("К/П", (order.Side == 0) ? "Покупка" : "Продажа");
                        // Prices are formatted with Precision decimals. For example, Precision
                        // = 2 and 123.456 give "123.46".
                        fields.Add("Цена", order.Price.ToString("F" + order.Precision.ToString()));
                        fields.Add("Количество", order.Quantity.ToString("F0"));
                        fields.Add("Условие исполнения", "Поставить в очередь");
                        fields.Add("Переносить заявку", "Да");
                        fields.Add("Дата экспирации", expirationDate);
                    }
                    else
                    {
                        fields.Add("ACCOUNT", order.Account);
                        // CLIENT_CODE gets a trailing slash for new orders, so "C1" becomes "C1/".
                        // Stop orders below send the code unchanged.
                        fields.Add("CLIENT_CODE", order.ClientCode + "/");
                        fields.Add("ACTION", "NEW_ORDER");
                        fields.Add("TYPE", orderType);
                        fields.Add("OPERATION", (order.Side == 0) ? "B" : "S");
                        fields.Add("PRICE", order.Price.ToString("F" + order.Precision.ToString()));
                        fields.Add("QUANTITY", order.Quantity.ToString("F0"));
                    }
                    break;
                case 2:
                    fields.Add("ACCOUNT", order.Account);
                    fields.Add("CLIENT_CODE", order.ClientCode);
                    fields.Add("ACTION", "NEW_STOP_ORDER");
                    fields.Add("OPERATION", (order.Side == 0) ? "B" : "S");
                    fields.Add("QUANTITY", order.Quantity.ToString("F0"));
                    // Without TpSl the order is a plain stop: a market variant uses the
                    // take-profit-and-stop-limit kind with STOPPRICE2, and a limit variant gets
                    // PRICE plus STOPPRICE.
                    if (!order.TpSl)
                    {
                        if (orderType == "M")
                        {
                            fields.Add("STOP_ORDER_KIND", "TAKE_PROFIT_AND_STOP_LIMIT_ORDER");
                            fields.Add("MARKET_STOP_LIMIT", "YES");
                            fields.Add("STOPPRICE2", order.StopPrice.ToString("F" + order.Precision.ToString()));
                        }
                        else
                        {
                            fields.Add("PRICE", order.Price.ToString("F" + order.Precision.ToString()));
                            fields.Add("STOPPRICE", order.StopPrice.ToString("F" + order.Precision.ToString()));
                        }
                    }
                    else
                    {
                        fields.Add("STOP_ORDER_KIND", "TAKE_PROFIT_AND_STOP_LIMIT_ORDER");
                        // With TpSl each leg is optional. A positive StopPrice adds the stop leg,
                        // and a positive TakePrice adds the take-profit leg. When both are zero,
                        // only the kind field is added.
                        if (order.StopPrice > 0.0)
                        {
                            fields.Add("STOPPRICE2", order.StopPrice.ToString("F" + order.Precision.ToString()));
                            if (orderType == "M")
                            {
                                fields.Add("MARKET_STOP_LIMIT", "YES");
                            }
                            else
                            {
                                fields.Add("PRICE", order.Price.ToString("F" + order.Precision.ToString()));
                            }
                        }
                        if (order.TakePrice > 0.0)
                        {
                            fields.Add("STOPPRICE", order.TakePrice.ToString("F" + order.Precision.ToString()));
                            // A non-negative TakeSpread is sent as a spread in price units with a zero
                            // offset. A negative value switches to a market take-profit.
                            if (order.TakeSpread >= 0.0)
                            {
                                fields.Add("OFFSET", "0");
                                fields.Add("OFFSET_UNITS", "PRICE_UNITS");
                                fields.Add("SPREAD", order.TakeSpread.ToString("F" + order.Precision.ToString()));
                                fields.Add("SPREAD_UNITS", "PRICE_UNITS");
                            }
                            else
                            {
                                fields.Add("MARKET_TAKE_PROFIT", "YES");
                            }
                        }
                    }
                    // Gtc adds EXPIRY_DATE: "GTC", or the yyyyMMdd form of ExpDate when ExpDate is
                    // set. Without Gtc, no expiry field is sent.
                    if (order.Gtc)
                    {
                        string expiryDate = "GTC";
                        if (order.ExpDate != DateTime.MinValue)
                        {
                            expiryDate = order.ExpDate.ToString("yyyyMMdd");
                        }
                        fields.Add("EXPIRY_DATE", expiryDate);
                    }
                    break;
                // A cancel identifies its target by OrderId, formatted with F0, and needs no
                // account, side or price.
                case 3:
                    fields.Add("ACTION", "KILL_ORDER");
                    fields.Add("ORDER_KEY", order.OrderId.ToString("F0"));
                    break;
                case 4:
                    fields.Add("ACTION", "KILL_STOP_ORDER");
                    fields.Add("STOP_ORDER_KEY", order.OrderId.ToString("F0"));
                    break;
            }
            // Each field becomes one line such as t["ACTION"] = "KILL_ORDER", with both key and
            // value escaped. Every value, numbers included, is sent as a Lua string.
            StringBuilder script = new StringBuilder();
            script.AppendLine("t = {}");
            foreach (KeyValuePair<string, string> field in fields)
            {
                script.AppendLine("t[\"" + EscapeLuaString(field.Key) + "\"] = \"" + EscapeLuaString(field.Value) + "\"");
            }
            script.AppendLine("sendTransaction(t)");
            return script.ToString();
        }

        /// <summary>
        /// Builds and runs the transaction script on the given context under SyncRoot. A null
        /// request is ignored. Any failure, including a parameter read that fails while the script
        /// is built, is logged and no transaction is sent. Replies are handled separately by
        /// OnTransReply.
        /// </summary>
        private static void SendTransaction(LuaContext lua, QuikTransaction order)
        {
            lock (SyncRoot)
            {
                if (order == null)
                {
                    return;
                }
                try
                {
                    string script = BuildTransactionScript(order, lua);
                    if (!string.IsNullOrEmpty(script))
                    {
                        lua.DoString(script);
                    }
                }
                catch (Exception ex)
                {
                    LogError(ex);
                }
            }
        }

        /// <summary>
        /// Asks the terminal to subscribe to the symbol's order book. After this, OnQuote can fire
        /// for the symbol, and it still drops the update unless TradeClient has the quotes
        /// registered. A null symbol returns before the lock body does anything.
        /// </summary>
        private static void SubscribeQuotes(LuaContext lua, SymbolInfo symbol)
        {
            lock (SyncRoot)
            {
                if (symbol == null)
                {
                    return;
                }
                try
                {
                    string script = "Subscribe_Level_II_Quotes(\"" + symbol.ClassCode + "\", \"" + symbol.Code + "\")";
                    lua.DoString(script);
                }
                catch (Exception ex)
                {
                    LogError(ex);
                }
            }
        }

        /// <summary>
        /// Seeds the tick history of a symbol with its price step, which the tick encoder needs
        /// before it keeps any of the symbol's ticks.
        /// </summary>
        private static void CacheTickSymbol(LuaContext lua, SymbolInfo symbol)
        {
            lock (SyncRoot)
            {
                try
                {
                    lua.DoString("param = getParamEx(\"" + symbol.ClassCode + "\", \"" + symbol.Code + "\", \"SEC_PRICE_STEP\").param_value");
                    // PriceStep is written onto the request's SymbolInfo before CacheSymbol, so
                    // the cached symbol already carries its step. A null symbol throws inside the
                    // try and is only logged.
                    symbol.PriceStep = Convert.ToDouble(lua["param"], Culture);
                    TradeClient.Instance.CacheSymbol(symbol);
                }
                catch (Exception ex)
                {
                    LogError(ex);
                }
            }
        }

        /// <summary>
        /// Returns the client codes usable with this firm as one string, each followed by "|":
        /// codes A and B, both kept, give "A|B|". A UCP client is kept only when it has a trade
        /// account. Any other client is kept unless its portfolio client_type is "10". An exception
        /// stops the loop, and the codes gathered so far are still returned.
        /// </summary>
        private static string GetUcpClientCodes(LuaContext lua, List<string> clientCodes, string firmId)
        {
            StringBuilder result = new StringBuilder("");
            try
            {
                foreach (string clientCode in clientCodes)
                {
                    bool skip;
                    if (IsUcpClient(lua, firmId, clientCode))
                    {
                        skip = string.IsNullOrEmpty(GetTradeAccountByClientCode(lua, firmId, clientCode));
                    }
                    else
                    {
                        lua.DoString("portfolio_table = getPortfolioInfoEx(\"" + firmId + "\", \"" + clientCode + "\", 0)");
                        using (LuaTable portfolio = (LuaTable)lua["portfolio_table"])
                        {
                            skip = (string)portfolio["client_type"] == "10";
                        }
                    }
                    if (!skip)
                    {
                        result.Append(clientCode + "|");
                    }
                }
            }
            catch (Exception ex)
            {
                LogError(ex);
            }
            return result.ToString();
        }

        /// <summary>
        /// isUcpClient must return a Lua boolean, or the cast throws. GetUcpClientCodes then ends
        /// its loop through its catch.
        /// </summary>
        private static bool IsUcpClient(LuaContext lua, string firmId, string clientCode)
        {
            lua.DoString("isUcp = isUcpClient(\"" + firmId + "\", \"" + clientCode + "\")");
            return (bool)lua["isUcp"];
        }

        /// <summary>
        /// Writes into the same isUcp global that IsUcpClient uses. It returns the result as a
        /// string, or null when the value is not a string.
        /// </summary>
        private static string GetClientCodeByTradeAccount(LuaContext lua, string firmId, string tradeAccount)
        {
            lua.DoString("isUcp = getClientCodeByTrdAcc(\"" + firmId + "\", \"" + tradeAccount + "\")");
            return lua["isUcp"] as string;
        }

        /// <summary>
        /// Returns the trade account for a client code, or null when the Lua value is not a string.
        /// GetUcpClientCodes treats null and empty alike.
        /// </summary>
        private static string GetTradeAccountByClientCode(LuaContext lua, string firmId, string clientCode)
        {
            lua.DoString("fortsUcpAccount = getTrdAccByClientCode(\"" + firmId + "\", \"" + clientCode + "\")");
            return lua["fortsUcpAccount"] as string;
        }

        /// <summary>
        /// Sends the initial snapshot in a fixed order: symbols, accounts, trades, orders, stop
        /// orders, futures limits, futures positions, money limits, depo limits. Each block is
        /// wrapped separately, so one failure does not stop the rest. NotifyRequestDataFinish is always called at the
        /// end.
        /// </summary>
        private static void LoadTables(LuaContext lua)
        {
            lock (SyncRoot)
            {
                try
                {
                    // Only securities whose class code appears in the case list below are sent.
                    // The default branch's continue moves straight to the next row. Rows are
                    // fetched with zero-based indices from 0 to count minus 1.
                    List<SymbolInfo> symbols = new List<SymbolInfo>();
                    lua.DoString("symbols_count = getNumberOf(\"securities\")");
                    int symbolCount = (int)(double)lua["symbols_count"];
                    for (int i = 0; i < symbolCount; i++)
                    {
                        // Each row is fetched by getItem into a global, read, and then disposed at
                        // the end of the iteration by the using declaration.
                        lua.DoString($"symbol_table = getItem(\"securities\", {i})");
                        using LuaTable symbolTable = (LuaTable)lua["symbol_table"];
                        string classCode = (string)symbolTable["class_code"];
                        switch (classCode)
                        {
                            default:
                                continue;
                            case "INDX":
                            case "SPBFUT":
                            case "SPBOPT":
                            case "OPTW":
                            case "TQBR":
                            case "TQDE":
                            case "TQPI":
                            case "FQBR":
                            case "FQDE":
                            case "CETS":
                            case "SPBXM":
                            case "SPBRU_USD":
                            case "SPBRU":
                                {
                                    string code = (string)symbolTable["code"];
                                    SymbolInfo symbol = new SymbolInfo
                                    {
                                        SymbolId = code + "_" + classCode,
                                        Code = code,
                                        ClassCode = classCode
                                    };
                                    symbols.Add(symbol);
                                    break;
                                }
                        }
                    }
                    // All symbols are pushed together after the loop. A failure partway through
                    // skips this push, so no symbols are sent at all.
                    TradeClient.Instance.PushSymbols(symbols.ToArray());
                }
                catch (Exception ex)
                {
                    LogError(ex);
                }
                // The client code list is gathered before the accounts block, which needs it for
                // GetUcpClientCodes. If this block fails, accounts receive only the codes read
                // before the failure. Empty codes are left out.
                List<string> clientCodes = new List<string>();
                try
                {
                    lua.DoString("codes_count = getNumberOf(\"client_codes\")");
                    int codeCount = (int)(double)lua["codes_count"];
                    for (int i = 0; i < codeCount; i++)
                    {
                        lua.DoString($"client_code = getItem(\"client_codes\", {i})");
                        string clientCode = (string)lua["client_code"];
                        if (!string.IsNullOrEmpty(clientCode))
                        {
                            clientCodes.Add(clientCode);
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogError(ex);
                }
                try
                {
                    List<AccountInfo> accounts = new List<AccountInfo>();
                    lua.DoString("accounts_count = getNumberOf(\"trade_accounts\")");
                    int accountCount = (int)(double)lua["accounts_count"];
                    for (int i = 0; i < accountCount; i++)
                    {
                        lua.DoString($"account_table = getItem(\"trade_accounts\", {i})");
                        using LuaTable accountTable = (LuaTable)lua["account_table"];
                        string classCodes = (string)accountTable["class_codes"];
                        // An account whose class codes mention SPBFUT uses its own account id as
                        // ClientCodes. Other accounts get the "|"-terminated list from
                        // GetUcpClientCodes, which is computed again for each account.
                        bool isFutures = classCodes.Contains("SPBFUT");
                        if (string.IsNullOrEmpty(classCodes))
                        {
                            continue;
                        }
                        _ = (string)accountTable["firmid"];
                        string accountId = (string)accountTable["trdaccid"];
                        string ucpPortfolio = (isFutures ? accountId : GetUcpClientCodes(lua, clientCodes, (string)accountTable["firmid"]));
                        AccountInfo account = new AccountInfo
                        {
                            AccountId = accountId,
                            Name = accountId,
                            ClassCodes = classCodes,
                            ClientCodes = ucpPortfolio
                        };
                        accounts.Add(account);
                    }
                    TradeClient.Instance.PushAccounts(accounts.ToArray());
                }
                catch (Exception ex)
                {
                    LogError(ex);
                }
                // Snapshot trades are built as in OnTrade and marked IsHistory, which OnTrade does
                // not set.
                try
                {
                    lua.DoString("trades_count = getNumberOf(\"trades\")");
                    int tradeCount = (int)(double)lua["trades_count"];
                    for (int i = 0; i < tradeCount; i++)
                    {
                        lua.DoString($"trade_table = getItem(\"trades\", {i})");
                        using LuaTable tradeTable = (LuaTable)lua["trade_table"];
                        int flags = (int)(double)tradeTable["flags"];
                        string securityCode = (string)tradeTable["sec_code"];
                        string classCode = (string)tradeTable["class_code"];
                        Trade trade = new Trade
                        {
                            TradeId = (long)tradeTable.GetInteger("trade_num"),
                            OrderId = (long)tradeTable.GetInteger("order_num"),
                            SymbolId = securityCode + "_" + classCode,
                            AccountId = (string)tradeTable["account"],
                            Price = (double)tradeTable["price"],
                            Quantity = (int)(double)tradeTable["qty"],
                            Side = (((flags & 4) != 4) ? Trade.SideBuy : Trade.SideSell),
                            Commission = (double)tradeTable["exchange_comission"],
                            ClientCode = (string)tradeTable["client_code"],
                            Uid = (int)(double)tradeTable["uid"],
                            IsHistory = true,
                            Time = ReadDateTime((LuaTable)tradeTable["datetime"])
                        };
                        TradeClient.Instance.PushTrade(trade);
                    }
                }
                catch (Exception ex)
                {
                    LogError(ex);
                }
                // Snapshot orders mirror OnOrder, including the State rule, and are marked
                // IsHistory.
                try
                {
                    lua.DoString("orders_count = getNumberOf(\"orders\")");
                    int orderCount = (int)(double)lua["orders_count"];
                    for (int i = 0; i < orderCount; i++)
                    {
                        lua.DoString($"order_table = getItem(\"orders\", {i})");
                        using LuaTable orderTable = (LuaTable)lua["order_table"];
                        int flags = (int)(double)orderTable["flags"];
                        string securityCode = (string)orderTable["sec_code"];
                        string classCode = (string)orderTable["class_code"];
                        Order order = new Order
                        {
                            TransId = (long)(double)orderTable["trans_id"],
                            OrderId = (long)orderTable.GetInteger("order_num"),
                            SymbolId = securityCode + "_" + classCode,
                            AccountId = (string)orderTable["account"],
                            Type = (((flags & 8) == 8) ? 2 : 1),
                            Price = (double)orderTable["price"],
                            Quantity = (int)(double)orderTable["qty"],
                            DisplayQty = (int)(double)orderTable["visible"],
                            Remaining = (int)(double)orderTable["balance"],
                            Side = (((flags & 4) != 4) ? Order.SideBuy : Order.SideSell),
                            ClientCode = (string)orderTable["client_code"],
                            Uid = (int)(double)orderTable["uid"],
                            IsHistory = true,
                            Time = ReadDateTime((LuaTable)orderTable["datetime"]),
                            WithdrawTime = ReadDateTime((LuaTable)orderTable["withdraw_datetime"])
                        };
                        if ((flags & 1) == 1)
                        {
                            order.State = 1;
                        }
                        else if ((flags & 2) == 2)
                        {
                            order.State = 2;
                        }
                        else if ((flags & 2) != 2 && (flags & 1) != 1)
                        {
                            order.State = 3;
                        }
                        TradeClient.Instance.PushOrder(order);
                    }
                }
                catch (Exception ex)
                {
                    LogError(ex);
                }
                // Snapshot stop orders follow OnStopOrder with two differences. StopPrice is first
                // set from condition_price, and type 9 always yields Type 3 with no TakePrice.
                try
                {
                    lua.DoString("stop_orders_count = getNumberOf(\"stop_orders\")");
                    int stopOrderCount = (int)(double)lua["stop_orders_count"];
                    for (int i = 0; i < stopOrderCount; i++)
                    {
                        lua.DoString($"stop_order_table = getItem(\"stop_orders\", {i})");
                        using LuaTable stopOrderTable = (LuaTable)lua["stop_order_table"];
                        int flags = (int)(double)stopOrderTable["flags"];
                        string securityCode = (string)stopOrderTable["sec_code"];
                        string classCode = (string)stopOrderTable["class_code"];
                        Order stopOrder = new Order
                        {
                            TransId = (long)(double)stopOrderTable["trans_id"],
                            OrderId = (long)stopOrderTable.GetInteger("order_num"),
                            SymbolId = securityCode + "_" + classCode,
                            AccountId = (string)stopOrderTable["account"],
                            Type = 3,
                            Price = (double)stopOrderTable["price"],
                            StopPrice = (double)stopOrderTable["condition_price"],
                            Quantity = (int)(double)stopOrderTable["qty"],
                            Remaining = (int)(double)stopOrderTable["balance"],
                            Side = (((flags & 4) != 4) ? Order.SideBuy : Order.SideSell),
                            ClientCode = (string)stopOrderTable["client_code"],
                            Uid = (int)(double)stopOrderTable["uid"],
                            IsHistory = true,
                            WithdrawTime = ReadDateTime((LuaTable)stopOrderTable["withdraw_datetime"])
                        };
                        if ((flags & 1) == 1)
                        {
                            stopOrder.State = 1;
                        }
                        else if ((flags & 2) == 2)
                        {
                            stopOrder.State = 2;
                        }
                        else if ((flags & 2) != 2 && (flags & 1) != 1)
                        {
                            stopOrder.State = 3;
                        }
                        int stopOrderType = (int)(double)stopOrderTable["stop_order_type"];
                        if (stopOrderType == 1)
                        {
                            stopOrder.Type = 4;
                            stopOrder.StopPrice = (double)stopOrderTable["condition_price"];
                        }
                        else if (stopOrderType == 9)
                        {
                            stopOrder.Type = 3;
                            stopOrder.StopPrice = (double)stopOrderTable["condition_price2"];
                        }
                        // The date and time are split the same way as in OnStopOrder.
                        long orderDate = (long)(double)stopOrderTable["orderdate"];
                        long orderTime = (long)(double)stopOrderTable["ordertime"];
                        long year = orderDate / 10000;
                        long day = orderDate - year * 10000;
                        long month = day / 100;
                        day -= month * 100;
                        long hour = orderTime / 10000;
                        long second = orderTime - hour * 10000;
                        long minute = second / 100;
                        second -= minute * 100;
                        stopOrder.Time = new DateTime((int)year, (int)month, (int)day, (int)hour, (int)minute, (int)second);
                        TradeClient.Instance.PushStopOrder(stopOrder);
                    }
                }
                catch (Exception ex)
                {
                    LogError(ex);
                }
                // Futures limits are converted as in OnFuturesLimitChange, keeping only rows with
                // limit_type 0.
                try
                {
                    lua.DoString("fut_limits_count = getNumberOf(\"futures_client_limits\")");
                    int futuresLimitCount = (int)(double)lua["fut_limits_count"];
                    for (int i = 0; i < futuresLimitCount; i++)
                    {
                        lua.DoString($"fut_limits_table = getItem(\"futures_client_limits\", {i})");
                        using LuaTable limitTable = (LuaTable)lua["fut_limits_table"];
                        if ((int)(double)limitTable["limit_type"] != 0)
                        {
                            continue;
                        }
                        string account = (string)limitTable["trdaccid"];
                        string currency = (string)limitTable["currcode"];
                        if (currency == "SUR")
                        {
                            currency = "RUR";
                        }
                        double limit = (double)limitTable["cbplimit"];
                        double used = (double)limitTable["cbplused"];
                        Portfolio balance = new Portfolio
                        {
                            PortfolioId = account,
                            Name = account,
                            Currency = currency,
                            Balance = limit,
                            UsedMargin = used,
                            FreeMargin = limit - used,
                            UnrealizedPnl = (double)limitTable["varmargin"],
                            Commission = (double)limitTable["ts_comission"]
                        };
                        TradeClient.Instance.PushPortfolio(balance);
                    }
                }
                catch (Exception ex)
                {
                    LogError(ex);
                }
                // Futures positions repeat OnFuturesClientHolding on the main context and seed
                // FuturesPositions. Later SPBFUT parameter updates then revalue them.
                try
                {
                    lua.DoString("fut_pos_count = getNumberOf(\"futures_client_holding\")");
                    int futuresPositionCount = (int)(double)lua["fut_pos_count"];
                    for (int i = 0; i < futuresPositionCount; i++)
                    {
                        lua.DoString($"fut_pos_table = getItem(\"futures_client_holding\", {i})");
                        using LuaTable positionTable = (LuaTable)lua["fut_pos_table"];
                        string securityCode = (string)positionTable["sec_code"];
                        string account = (string)positionTable["trdaccid"];
                        int totalNet = (int)(double)positionTable["totalnet"];
                        double averagePrice = (double)positionTable["avrposnprice"];
                        Position position = new Position
                        {
                            PositionId = $"{securityCode}_{account}",
                            Symbol = securityCode,
                            Account = account,
                            Quantity = totalNet,
                            AvgPrice = averagePrice,
                            FutPosition = true
                        };
                        // Positions with a zero net skip the five parameter reads, as they do in
                        // the callback.
                        if (totalNet != 0)
                        {
                            lua.DoString("param = getParamEx(\"SPBFUT\", \"" + securityCode + "\", \"SEC_PRICE_STEP\").param_value");
                            double priceStep = Convert.ToDouble(lua["param"], Culture);
                            lua.DoString("param = getParamEx(\"SPBFUT\", \"" + securityCode + "\", \"STEPPRICE\").param_value");
                            double stepPrice = Convert.ToDouble(lua["param"], Culture);
                            lua.DoString("param = getParamEx(\"SPBFUT\", \"" + securityCode + "\", \"BID\").param_value");
                            double bid = Convert.ToDouble(lua["param"], Culture);
                            lua.DoString("param = getParamEx(\"SPBFUT\", \"" + securityCode + "\", \"OFFER\").param_value");
                            double offer = Convert.ToDouble(lua["param"], Culture);
                            lua.DoString("param = getParamEx(\"SPBFUT\", \"" + securityCode + "\", \"PREVPRICE\").param_value");
                            double previousPrice = Convert.ToDouble(lua["param"], Culture);
                            position.RevalueManual(bid, offer, previousPrice, priceStep, stepPrice);
                        }
                        UpdatePosition(FuturesPositions, position);
                        TradeClient.Instance.PushPosition(position);
                    }
                }
                catch (Exception ex)
                {
                    LogError(ex);
                }
                // Money limits repeat OnMoneyLimit, building the same id before the SUR rename.
                try
                {
                    lua.DoString("money_limits_count = getNumberOf(\"money_limits\")");
                    int moneyLimitCount = (int)(double)lua["money_limits_count"];
                    for (int i = 0; i < moneyLimitCount; i++)
                    {
                        lua.DoString($"money_limit_table = getItem(\"money_limits\", {i})");
                        using LuaTable limitTable = (LuaTable)lua["money_limit_table"];
                        int limitKind = (int)(double)limitTable["limit_kind"];
                        if (limitKind < 0)
                        {
                            continue;
                        }
                        string clientCode = (string)limitTable["client_code"];
                        string currency = (string)limitTable["currcode"];
                        string balanceId = $"{clientCode}_{limitKind}_{currency}";
                        if (currency == "SUR")
                        {
                            currency = "RUR";
                        }
                        int leverage = (int)(double)limitTable["leverage"];
                        double currentBalance = (double)limitTable["currentbal"];
                        double locked = (double)limitTable["locked"];
                        Portfolio balance = new Portfolio
                        {
                            PortfolioId = balanceId,
                            Name = clientCode,
                            Currency = currency,
                            Balance = currentBalance,
                            UsedMargin = locked,
                            FreeMargin = currentBalance - locked,
                            Register = limitKind,
                            Leverage = leverage,
                            ClientCode = clientCode
                        };
                        TradeClient.Instance.PushPortfolio(balance);
                    }
                }
                catch (Exception ex)
                {
                    LogError(ex);
                }
                // Depo limits repeat OnDepoLimit and seed DepoPositions for later revaluation.
                try
                {
                    lua.DoString("depo_limits_count = getNumberOf(\"depo_limits\")");
                    int depoLimitCount = (int)(double)lua["depo_limits_count"];
                    for (int i = 0; i < depoLimitCount; i++)
                    {
                        lua.DoString($"money_limit_table = getItem(\"depo_limits\", {i})");
                        using LuaTable limitTable = (LuaTable)lua["money_limit_table"];
                        int limitKind = (int)(double)limitTable["limit_kind"];
                        if (limitKind < 0)
                        {
                            continue;
                        }
                        string securityCode = (string)limitTable["sec_code"];
                        string account = (string)limitTable["trdaccid"];
                        string clientCode = (string)limitTable["client_code"];
                        Position position = new Position
                        {
                            PositionId = $"{securityCode}_{account}_{clientCode}_{limitKind}",
                            Symbol = securityCode,
                            Account = account,
                            Register = limitKind,
                            Quantity = (int)(double)limitTable["currentbal"],
                            AvgPrice = (double)limitTable["awg_position_price"],
                            ClientCode = clientCode
                        };
                        UpdatePosition(DepoPositions, position);
                        TradeClient.Instance.PushPosition(position);
                    }
                }
                catch (Exception ex)
                {
                    LogError(ex);
                }
                // This runs inside the lock, so no data callback that takes SyncRoot can run
                // between the last push and this notification.
                TradeClient.Instance.NotifyRequestDataFinish();
            }
        }

        /// <summary>
        /// Body of the script's Lua main function. It creates the main context and polls
        /// TradeClient for pending requests until OnStop sets _stopped. Each request is dispatched
        /// by Kind, and unknown kinds are ignored. Data is cast with as, so data of the wrong type
        /// reaches SendTransaction, SubscribeQuotes or CacheTickSymbol as null.
        /// </summary>
        private static int Main(nint luaState)
        {
            _stopped = false;
            _mainLua = new LuaContext(luaState);
            while (!_stopped)
            {
                // Every request taken in one pass is handled before the next sleep, in the order
                // TakePendingRequests returns them.
                foreach (QuikEvent command in TradeClient.Instance.TakePendingRequests())
                {
                    switch (command.Kind)
                    {
                        case QuikEvent.KindSendTransaction:
                            SendTransaction(_mainLua, command.Data as QuikTransaction);
                            break;
                        case QuikEvent.KindRegisterQuotes:
                            SubscribeQuotes(_mainLua, command.Data as SymbolInfo);
                            break;
                        case QuikEvent.KindRegisterTicks:
                            CacheTickSymbol(_mainLua, command.Data as SymbolInfo);
                            break;
                        case QuikEvent.KindRequestData:
                            LoadTables(_mainLua);
                            break;
                        case QuikEvent.KindRegisterSecurity:
                            {
                                SymbolInfo symbol = command.Data as SymbolInfo;
                                // A newly registered security gets an immediate full read on the
                                // main context. OnParam keeps it current after that.
                                UpdateSecurityParams(_mainLua, symbol.ClassCode, symbol.Code);
                                break;
                            }
                    }
                }
                // The 5 ms sleep sets how quickly new requests are picked up and how soon the loop
                // notices _stopped.
                Thread.Sleep(5);
            }
            // The main context is disposed only after the loop ends, so no request handler runs on
            // it afterwards.
            _mainLua.Dispose();
            return 0;
        }

        /// <summary>
        /// The three entry points differ only in the LuaApi.UseAlternateApi value set before registration.
        /// </summary>
        [RGiesecke.DllExport.DllExport("luaopen_SelreNiaQuik", System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static int InitializeModule(nint luaState)
        {
            // Lua's require calls a C loader named luaopen_ followed by the module name. This one
            // registers the globals and returns 0, so it pushes no module value.
            LuaApi.UseAlternateApi = false;
            RegisterCallbacks(luaState);
            return 0;
        }

        [RGiesecke.DllExport.DllExport("luaopen_SelreNiaQuikLegacy", System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static int InitializeModuleLegacy(nint luaState)
        {
            LuaApi.UseAlternateApi = false;
            RegisterCallbacks(luaState);
            return 0;
        }

        [RGiesecke.DllExport.DllExport("luaopen_SelreNiaQuik53", System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static int InitializeModuleExtended(nint luaState)
        {
            LuaApi.UseAlternateApi = true;
            RegisterCallbacks(luaState);
            return 0;
        }

        /// <summary>
        /// Each delegate is stored in its field before it is registered, so the field holds the
        /// same object that Lua will call. The names are the globals the terminal looks up: main
        /// for the script body and the On* names for events. Calling this again replaces the stored
        /// delegates and registers them again.
        /// </summary>
        private static void RegisterCallbacks(nint luaState)
        {
            _mainCallback = Main;
            _onInitCallback = OnInit;
            _onStopCallback = OnStop;
            _onConnectedCallback = OnConnected;
            _onDisconnectedCallback = OnDisconnected;
            _onFuturesClientHoldingCallback = OnFuturesClientHolding;
            _onFuturesLimitChangeCallback = OnFuturesLimitChange;
            _onMoneyLimitCallback = OnMoneyLimit;
            _onDepoLimitCallback = OnDepoLimit;
            _onAllTradeCallback = OnAllTrade;
            _onQuoteCallback = OnQuote;
            _onParamCallback = OnParam;
            _onTradeCallback = OnTrade;
            _onOrderCallback = OnOrder;
            _onStopOrderCallback = OnStopOrder;
            _onTransReplyCallback = OnTransReply;
            LuaApi.Register(luaState, "main", _mainCallback);
            LuaApi.Register(luaState, "OnInit", _onInitCallback);
            LuaApi.Register(luaState, "OnStop", _onStopCallback);
            LuaApi.Register(luaState, "OnConnected", _onConnectedCallback);
            LuaApi.Register(luaState, "OnDisconnected", _onDisconnectedCallback);
            LuaApi.Register(luaState, "OnFuturesClientHolding", _onFuturesClientHoldingCallback);
            LuaApi.Register(luaState, "OnFuturesLimitChange", _onFuturesLimitChangeCallback);
            LuaApi.Register(luaState, "OnMoneyLimit", _onMoneyLimitCallback);
            LuaApi.Register(luaState, "OnDepoLimit", _onDepoLimitCallback);
            LuaApi.Register(luaState, "OnAllTrade", _onAllTradeCallback);
            LuaApi.Register(luaState, "OnQuote", _onQuoteCallback);
            LuaApi.Register(luaState, "OnParam", _onParamCallback);
            LuaApi.Register(luaState, "OnTrade", _onTradeCallback);
            LuaApi.Register(luaState, "OnOrder", _onOrderCallback);
            LuaApi.Register(luaState, "OnStopOrder", _onStopOrderCallback);
            LuaApi.Register(luaState, "OnTransReply", _onTransReplyCallback);
        }
    }
}
