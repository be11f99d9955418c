using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading;

namespace ZM9
{
    internal static class QuikBridge
    {
        private static Zfl _mainLua;
        private static Zfl _callbackLua;

        private static readonly CultureInfo Culture;

        /// <summary>
        /// Serialises every use of the Lua states between terminal callbacks and the Main polling
        /// thread.
        /// </summary>
        private static readonly object SyncRoot;

        private static bool _stopped;

        private static bool _isVersion8;

        private static readonly ConcurrentDictionary<string, List<ZMK>> DepoPositions;

        private static readonly ConcurrentDictionary<string, List<ZMK>> FuturesPositions;

        private static Zfj.ZfM _mainCallback;

        private static Zfj.ZfM _onInitCallback;

        private static Zfj.ZfM _onStopCallback;

        private static Zfj.ZfM _onConnectedCallback;

        private static Zfj.ZfM _onDisconnectedCallback;

        private static Zfj.ZfM _onFuturesClientHoldingCallback;

        private static Zfj.ZfM _onFuturesLimitChangeCallback;

        private static Zfj.ZfM _onMoneyLimitCallback;

        private static Zfj.ZfM _onDepoLimitCallback;

        private static Zfj.ZfM _onAllTradeCallback;

        private static Zfj.ZfM _onQuoteCallback;

        private static Zfj.ZfM _onParamCallback;

        private static Zfj.ZfM _onTradeCallback;

        private static Zfj.ZfM _onOrderCallback;

        private static Zfj.ZfM _onStopOrderCallback;

        private static Zfj.ZfM _onTransReplyCallback;

        static QuikBridge()
        {
            // A fixed culture keeps '.' as the decimal separator when parsing terminal values and
            // formatting prices, whatever the machine's locale.
            Culture = new CultureInfo("en-us");
            SyncRoot = new object();
            DepoPositions = new ConcurrentDictionary<string, List<ZMK>>();
            FuturesPositions = new ConcurrentDictionary<string, List<ZMK>>();
            ZMw.ZM9();
        }

        private static void UpdatePosition(ConcurrentDictionary<string, List<ZMK>> positions, ZMK position)
        {
            int? limitKind = position.Zfu;
            int minLimitKind = 0;
            // Skips positions whose limit kind is present and negative. A null kind, as futures
            // positions carry, always passes. The non-short-circuit '&' evaluates both sides, but
            // the result is the same as '&&'.
            if (limitKind.GetValueOrDefault() < minLimitKind & limitKind.HasValue)
            {
                return;
            }
            // A bucket is created only for a non-zero quantity. So a zero-quantity update for an
            // unknown security changes nothing, and no empty list is left behind.
            if (!positions.ContainsKey(position.ZM6) && position.Zfx != 0)
            {
                positions.TryAdd(position.ZM6, new List<ZMK>());
            }
            if (positions.TryGetValue(position.ZM6, out var list))
            {
                // Positions in one bucket are matched by their ZM1 id. A non-zero quantity adds or
                // replaces the entry, and zero removes it. This keeps each list limited to open
                // positions.
                int index = list.FindIndex((ZMK i) => i.ZM1 == position.ZM1);
                if (index == -1)
                {
                    if (position.Zfx != 0)
                    {
                        list.Add(position);
                    }
                }
                else if (position.Zfx != 0)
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
        /// Pushes fresh security data into every cached position of that code and republishes each
        /// one. Codes without a bucket are ignored.
        /// </summary>
        private static void UpdatePositionPrices(ConcurrentDictionary<string, List<ZMK>> positions, string securityCode, ZMA security)
        {
            if (positions.TryGetValue(securityCode, out var list))
            {
                foreach (ZMK position in list)
                {
                    position.ZM9(security);
                    ZMw.ZfY.Zfi(position);
                }
            }
        }

        private static void LogError(Exception exception)
        {
            Zfx.ZMq(exception);
        }

        /// <summary>
        /// Runs on the terminal's callback thread. Each of the three probes is wrapped separately,
        /// so a failure leaves its default (empty path, not connected, not version 8) and the next
        /// probe still runs.
        /// </summary>
        private static int OnInit(nint luaState)
        {
            _callbackLua = new Zfl(luaState);
            _stopped = false;
            _isVersion8 = false;
            string path = "";
            bool isConnected = false;
            try
            {
                _callbackLua.ZM9("quik_path = getWorkingFolder()", false);
                path = (string)_callbackLua["quik_path"];
            }
            catch (Exception ex)
            {
                LogError(ex);
            }
            try
            {
                _callbackLua.ZM9("quik_connected = isConnected()", false);
                isConnected = (int)(double)_callbackLua["quik_connected"] == 1;
            }
            catch (Exception ex)
            {
                LogError(ex);
            }
            try
            {
                _callbackLua.ZM9("quik_version = getInfoParam(\"VERSION\")", false);
                // Only the first character of the version string is checked. Any version starting
                // with '8' sets the flag. An empty or null string throws, and the exception is
                // only logged.
                _isVersion8 = ((string)_callbackLua["quik_version"])[0] == '8';
            }
            catch (Exception ex)
            {
                LogError(ex);
            }
            ZMw.ZfY.ZMy(path, isConnected);
            return 0;
        }

        /// <summary>
        /// The consumer is notified before the callback Lua wrapper is disposed. _stopped also ends
        /// the polling loop in Main.
        /// </summary>
        private static int OnStop(nint luaState)
        {
            ZMw.ZfY.ZM4();
            _stopped = true;
            _callbackLua.Dispose();
            return 0;
        }

        private static int OnConnected(nint luaState)
        {
            ZMw.ZfY.ZM1();
            return 0;
        }

        private static int OnDisconnected(nint luaState)
        {
            ZMw.ZfY.ZMC();
            return 0;
        }

        private static int OnFuturesLimitChange(nint luaState)
        {
            lock (SyncRoot)
            {
                try
                {
                    using Zff table = new Zff(Zfj.ZMm(luaState, 1), _callbackLua);
                    // Only limit_type 0 rows are published, and other limit types are ignored.
                    if ((int)(double)table["limit_type"] != 0)
                    {
                        return 0;
                    }
                    string account = (string)table["trdaccid"];
                    string currency = (string)table["currcode"];
                    // The terminal reports roubles as SUR, and consumers receive RUR instead.
                    if (currency == "SUR")
                    {
                        currency = "RUR";
                    }
                    double limit = (double)table["cbplimit"];
                    double used = (double)table["cbplused"];
                    // Free funds are limit minus used. For example, a limit of 100000 with 30000
                    // used gives 70000.
                    ZM6 balance = new ZM6
                    {
                        ZMw = account,
                        ZM4 = account,
                        ZMe = currency,
                        ZMK = limit,
                        Zfc = used,
                        ZfG = limit - used,
                        Zff = (double)table["varmargin"],
                        ZfT = (double)table["ts_comission"],
                        ZfH = account
                    };
                    ZMw.ZfY.Zfc(balance);
                }
                catch (Exception ex)
                {
                    LogError(ex);
                }
                return 0;
            }
        }

        private static int OnFuturesClientHolding(nint luaState)
        {
            lock (SyncRoot)
            {
                try
                {
                    using Zff table = new Zff(Zfj.ZMm(luaState, 1), _callbackLua);
                    string securityCode = (string)table["sec_code"];
                    string account = (string)table["trdaccid"];
                    int totalNet = (int)(double)table["totalnet"];
                    double averagePrice = (double)table["avrposnprice"];
                    ZMK position = new ZMK
                    {
                        ZM1 = $"{securityCode}_{account}",
                        ZM6 = securityCode,
                        ZMA = account,
                        Zfx = totalNet,
                        Zfl = averagePrice,
                        Zf0 = true,
                        ZfR = account
                    };
                    // Market parameters are fetched only for open positions, which saves five
                    // terminal calls for each flat update.
                    if (totalNet != 0)
                    {
                        _callbackLua.ZM9("param = getParamEx(\"SPBFUT\", \"" + securityCode + "\", \"SEC_PRICE_STEP\").param_value", false);
                        double priceStep = Convert.ToDouble(_callbackLua["param"], Culture);
                        _callbackLua.ZM9("param = getParamEx(\"SPBFUT\", \"" + securityCode + "\", \"STEPPRICE\").param_value", false);
                        double stepPrice = Convert.ToDouble(_callbackLua["param"], Culture);
                        _callbackLua.ZM9("param = getParamEx(\"SPBFUT\", \"" + securityCode + "\", \"BID\").param_value", false);
                        double bid = Convert.ToDouble(_callbackLua["param"], Culture);
                        _callbackLua.ZM9("param = getParamEx(\"SPBFUT\", \"" + securityCode + "\", \"OFFER\").param_value", false);
                        double offer = Convert.ToDouble(_callbackLua["param"], Culture);
                        _callbackLua.ZM9("param = getParamEx(\"SPBFUT\", \"" + securityCode + "\", \"PREVPRICE\").param_value", false);
                        double previousPrice = Convert.ToDouble(_callbackLua["param"], Culture);
                        position.ZMq(bid, offer, previousPrice, priceStep, stepPrice);
                    }
                    UpdatePosition(FuturesPositions, position);
                    ZMw.ZfY.Zfi(position);
                }
                catch (Exception ex)
                {
                    LogError(ex);
                }
                return 0;
            }
        }

        private static int OnMoneyLimit(nint luaState)
        {
            lock (SyncRoot)
            {
                try
                {
                    using Zff table = new Zff(Zfj.ZMm(luaState, 1), _callbackLua);
                    int limitKind = (int)(double)table["limit_kind"];
                    if (limitKind < 0)
                    {
                        return 0;
                    }
                    string clientCode = (string)table["client_code"];
                    string currency = (string)table["currcode"];
                    // The id is built before SUR is renamed. It keeps the terminal's own currency
                    // code, so ids stay stable while the displayed currency reads RUR.
                    string balanceId = $"{clientCode}_{limitKind}_{currency}";
                    if (currency == "SUR")
                    {
                        currency = "RUR";
                    }
                    int leverage = (int)(double)table["leverage"];
                    double currentBalance = (double)table["currentbal"];
                    double locked = (double)table["locked"];
                    ZM6 balance = new ZM6
                    {
                        ZMw = balanceId,
                        ZM4 = clientCode,
                        ZMe = currency,
                        ZMK = currentBalance,
                        Zfc = locked,
                        ZfG = currentBalance - locked,
                        ZfL = limitKind,
                        Zfn = leverage,
                        ZfH = clientCode
                    };
                    ZMw.ZfY.Zfc(balance);
                }
                catch (Exception ex)
                {
                    LogError(ex);
                }
                return 0;
            }
        }

        private static int OnDepoLimit(nint luaState)
        {
            lock (SyncRoot)
            {
                try
                {
                    using Zff table = new Zff(Zfj.ZMm(luaState, 1), _callbackLua);
                    int limitKind = (int)(double)table["limit_kind"];
                    if (limitKind < 0)
                    {
                        return 0;
                    }
                    string securityCode = (string)table["sec_code"];
                    string account = (string)table["trdaccid"];
                    string clientCode = (string)table["client_code"];
                    ZMK position = new ZMK
                    {
                        ZM1 = $"{securityCode}_{account}_{clientCode}_{limitKind}",
                        ZM6 = securityCode,
                        ZMA = account,
                        Zfu = limitKind,
                        Zfx = (int)(double)table["currentbal"],
                        Zfl = (double)table["awg_position_price"],
                        ZfR = clientCode
                    };
                    UpdatePosition(DepoPositions, position);
                    ZMw.ZfY.Zfi(position);
                }
                catch (Exception ex)
                {
                    LogError(ex);
                }
                return 0;
            }
        }

        private static int OnAllTrade(nint luaState)
        {
            lock (SyncRoot)
            {
                try
                {
                    using Zff table = new Zff(Zfj.ZMm(luaState, 1), _callbackLua);
                    int flags = (int)(double)table["flags"];
                    string tempInstrumentCode = (string)table["sec_code"];
                    string tempClassCode = (string)table["class_code"];
                    ZMN tick = new ZMN
                    {
                        ZMw = tempInstrumentCode + "_" + tempClassCode,
                        ZMe = (double)table["price"],
                        ZMK = (int)(double)table["qty"],
                        Zfc = ((flags & 2) == 2) ? 0 : 1,
                        ZfG = (int)(double)table["open_interest"]
                    };
                    // The nested datetime table is disposed separately from the outer table.
                    using (Zff dateTable = (Zff)table["datetime"])
                    {
                        int year = (int)(double)dateTable["year"];
                        int month = (int)(double)dateTable["month"];
                        int day = (int)(double)dateTable["day"];
                        int hour = (int)(double)dateTable["hour"];
                        int minute = (int)(double)dateTable["min"];
                        int second = (int)(double)dateTable["sec"];
                        int mcs = (int)(double)dateTable["mcs"];
                        // The DateTime carries only whole seconds, so microseconds are added as
                        // ticks. One tick is 100 ns, so 1 µs is 10 ticks. For example, mcs = 250
                        // gives 2500 ticks, which is 0.25 ms.
                        tick.ZM4 = new DateTime(year, month, day, hour, minute, second).AddTicks(mcs * 10);
                    }
                    ZMw.ZfY.ZMA(tick);
                }
                catch (Exception ex)
                {
                    LogError(ex);
                }
                return 0;
            }
        }

        private static int OnQuote(nint luaState)
        {
            lock (SyncRoot)
            {
                try
                {
                    // Class and security come as plain string arguments, not as a table.
                    string classCode = Zfj.Zfc(luaState, 1);
                    string securityCode = Zfj.Zfc(luaState, 2);
                    string symbolId = securityCode + "_" + classCode;
                    // Symbols the consumer has not asked for are dropped before the order book is
                    // read.
                    if (!ZMw.ZfY.Zfj(symbolId))
                    {
                        return 0;
                    }
                    _callbackLua.ZM9("quotes = getQuoteLevel2(\"" + classCode + "\", \"" + securityCode + "\")", false);
                    object quotes = _callbackLua["quotes"];
                    // getQuoteLevel2 may return nothing, and then no depth update is sent.
                    if (quotes == null)
                    {
                        return 0;
                    }
                    ZMe depth = new ZMe
                    {
                        ZMw = symbolId
                    };
                    using (Zff quotesTable = (Zff)quotes)
                    {
                        // Counts may arrive as strings, hence the culture-fixed conversion. Lua
                        // arrays are 1-based, so the loops run from 1 to the count inclusive.
                        int bidCount = (int)Convert.ToDouble(quotesTable["bid_count"], Culture);
                        int offerCount = (int)Convert.ToDouble(quotesTable["offer_count"], Culture);
                        using (Zff bids = (Zff)quotesTable["bid"])
                        {
                            for (int i = 1; i <= bidCount; i++)
                            {
                                using Zff level = (Zff)bids.ZMC(i);
                                // Bids are tagged side 0 and offers side 1, all in one list with
                                // bids first.
                                depth.ZM4.Add(new Zfo
                                {
                                    ZMw = Convert.ToDouble(level["price"], Culture),
                                    ZM4 = (int)Convert.ToDouble(level["quantity"], Culture),
                                    ZMe = 0
                                });
                            }
                        }
                        using Zff offers = (Zff)quotesTable["offer"];
                        for (int j = 1; j <= offerCount; j++)
                        {
                            using Zff level = (Zff)offers.ZMC(j);
                            depth.ZM4.Add(new Zfo
                            {
                                ZMw = Convert.ToDouble(level["price"], Culture),
                                ZM4 = (int)Convert.ToDouble(level["quantity"], Culture),
                                ZMe = 1
                            });
                        }
                    }
                    ZMw.ZfY.ZM3(depth);
                }
                catch (Exception ex)
                {
                    LogError(ex);
                }
                return 0;
            }
        }

        private static int OnParam(nint luaState)
        {
            lock (SyncRoot)
            {
                try
                {
                    string classCode = Zfj.Zfc(luaState, 1);
                    string securityCode = Zfj.Zfc(luaState, 2);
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
        /// Also called from OnParam, which already holds SyncRoot. Monitor locks are reentrant, so
        /// the nested lock does not deadlock.
        /// </summary>
        private static int UpdateSecurityParams(Zfl lua, string classCode, string securityCode)
        {
            lock (SyncRoot)
            {
                try
                {
                    string symbolId = securityCode + "_" + classCode;
                    // Securities the consumer does not track are skipped entirely.
                    if (!ZMw.ZfY.ZfG(symbolId))
                    {
                        return 0;
                    }
                    ZMA security = new ZMA
                    {
                        ZMw = symbolId
                    };
                    // Margin, price limits and open interest exist only for derivative classes.
                    if (classCode == "SPBFUT" || classCode == "SPBOPT" || classCode == "OPTW")
                    {
                        lua.ZM9("param = getParamEx(\"" + classCode + "\", \"" + securityCode + "\", \"BUYDEPO\").param_value", false);
                        security.ZoY = Convert.ToDouble(lua["param"], Culture);
                        lua.ZM9("param = getParamEx(\"" + classCode + "\", \"" + securityCode + "\", \"SELLDEPO\").param_value", false);
                        security.Zop = Convert.ToDouble(lua["param"], Culture);
                        lua.ZM9("param = getParamEx(\"" + classCode + "\", \"" + securityCode + "\", \"PRICEMAX\").param_value", false);
                        security.Zoj = Convert.ToDouble(lua["param"], Culture);
                        lua.ZM9("param = getParamEx(\"" + classCode + "\", \"" + securityCode + "\", \"PRICEMIN\").param_value", false);
                        security.ZoO = Convert.ToDouble(lua["param"], Culture);
                        lua.ZM9("param = getParamEx(\"" + classCode + "\", \"" + securityCode + "\", \"NUMCONTRACTS\").param_value", false);
                        security.Zo2 = (long)Convert.ToDouble(lua["param"], Culture);
                    }
                    if (classCode == "SPBFUT" || classCode == "SPBOPT" || classCode == "OPTW" || classCode == "TQBR" || classCode == "TQDE" || classCode == "TQPI" || classCode == "FQBR" || classCode == "FQDE" || classCode == "CETS" || classCode == "SPBXM" || classCode == "SPBRU_USD" || classCode == "SPBRU")
                    {
                        lua.ZM9("param = getParamEx(\"" + classCode + "\", \"" + securityCode + "\", \"BID\").param_value", false);
                        security.ZMe = Convert.ToDouble(lua["param"], Culture);
                        lua.ZM9("param = getParamEx(\"" + classCode + "\", \"" + securityCode + "\", \"BIDDEPTH\").param_value", false);
                        security.ZMK = (int)Convert.ToDouble(lua["param"], Culture);
                        lua.ZM9("param = getParamEx(\"" + classCode + "\", \"" + securityCode + "\", \"BidDepthT\").param_value", false);
                        security.Zfc = (int)Convert.ToDouble(lua["param"], Culture);
                        lua.ZM9("param = getParamEx(\"" + classCode + "\", \"" + securityCode + "\", \"NumBids\").param_value", false);
                        security.ZfG = (int)Convert.ToDouble(lua["param"], Culture);
                        lua.ZM9("param = getParamEx(\"" + classCode + "\", \"" + securityCode + "\", \"OFFER\").param_value", false);
                        security.Zff = Convert.ToDouble(lua["param"], Culture);
                        lua.ZM9("param = getParamEx(\"" + classCode + "\", \"" + securityCode + "\", \"OFFERDEPTH\").param_value", false);
                        security.ZfL = (int)Convert.ToDouble(lua["param"], Culture);
                        lua.ZM9("param = getParamEx(\"" + classCode + "\", \"" + securityCode + "\", \"OfferDepthT\").param_value", false);
                        security.Zfn = (int)Convert.ToDouble(lua["param"], Culture);
                        lua.ZM9("param = getParamEx(\"" + classCode + "\", \"" + securityCode + "\", \"NumOffers\").param_value", false);
                        security.ZfT = (int)Convert.ToDouble(lua["param"], Culture);
                        lua.ZM9("param = getParamEx(\"" + classCode + "\", \"" + securityCode + "\", \"QTY\").param_value", false);
                        security.Zft = (int)Convert.ToDouble(lua["param"], Culture);
                        lua.ZM9("param = getParamEx(\"" + classCode + "\", \"" + securityCode + "\", \"VOLTODAY\").param_value", false);
                        security.ZfC = (long)Convert.ToDouble(lua["param"], Culture);
                        lua.ZM9("param = getParamEx(\"" + classCode + "\", \"" + securityCode + "\", \"NUMTRADES\").param_value", false);
                        security.Zf3 = (long)Convert.ToDouble(lua["param"], Culture);
                    }
                    // Index classes report value fields (CURRENTVALUE and so on) instead of trade
                    // prices.
                    if (classCode == "INDX" || classCode == "RTSIDX")
                    {
                        lua.ZM9("param = getParamEx(\"" + classCode + "\", \"" + securityCode + "\", \"CURRENTVALUE\").param_value", false);
                        security.ZfH = Convert.ToDouble(lua["param"], Culture);
                        lua.ZM9("param = getParamEx(\"" + classCode + "\", \"" + securityCode + "\", \"MAX\").param_value", false);
                        security.Zfr = Convert.ToDouble(lua["param"], Culture);
                        lua.ZM9("param = getParamEx(\"" + classCode + "\", \"" + securityCode + "\", \"MIN\").param_value", false);
                        security.ZfV = Convert.ToDouble(lua["param"], Culture);
                        lua.ZM9("param = getParamEx(\"" + classCode + "\", \"" + securityCode + "\", \"OPENVALUE\").param_value", false);
                        security.Zf9 = Convert.ToDouble(lua["param"], Culture);
                        lua.ZM9("param = getParamEx(\"" + classCode + "\", \"" + securityCode + "\", \"LASTVALUE\").param_value", false);
                        security.ZfP = Convert.ToDouble(lua["param"], Culture);
                    }
                    else
                    {
                        lua.ZM9("param = getParamEx(\"" + classCode + "\", \"" + securityCode + "\", \"VALTODAY\").param_value", false);
                        security.Zfz = (long)Convert.ToDouble(lua["param"], Culture);
                        lua.ZM9("param = getParamEx(\"" + classCode + "\", \"" + securityCode + "\", \"LAST\").param_value", false);
                        security.ZfH = Convert.ToDouble(lua["param"], Culture);
                        lua.ZM9("param = getParamEx(\"" + classCode + "\", \"" + securityCode + "\", \"TIME\").param_value", false);
                        // TIME is parsed as HHmmss.ffffff, for example "101530.000000". If parsing
                        // fails ZfW is left unset rather than throwing.
                        if (DateTime.TryParseExact((string)lua["param"], "HHmmss.ffffff", Culture, DateTimeStyles.None, out var time))
                        {
                            security.ZfW = time;
                        }
                        lua.ZM9("param = getParamEx(\"" + classCode + "\", \"" + securityCode + "\", \"HIGH\").param_value", false);
                        security.Zfr = Convert.ToDouble(lua["param"], Culture);
                        lua.ZM9("param = getParamEx(\"" + classCode + "\", \"" + securityCode + "\", \"LOW\").param_value", false);
                        security.ZfV = Convert.ToDouble(lua["param"], Culture);
                        // Derivatives use CLPRICE as the open-like field, and other classes use
                        // OPEN.
                        if (classCode == "SPBFUT" || classCode == "SPBOPT" || classCode == "OPTW")
                        {
                            lua.ZM9("param = getParamEx(\"" + classCode + "\", \"" + securityCode + "\", \"CLPRICE\").param_value", false);
                            security.Zf9 = Convert.ToDouble(lua["param"], Culture);
                        }
                        else
                        {
                            lua.ZM9("param = getParamEx(\"" + classCode + "\", \"" + securityCode + "\", \"OPEN\").param_value", false);
                            security.Zf9 = Convert.ToDouble(lua["param"], Culture);
                        }
                        lua.ZM9("param = getParamEx(\"" + classCode + "\", \"" + securityCode + "\", \"PREVPRICE\").param_value", false);
                        security.ZfP = Convert.ToDouble(lua["param"], Culture);
                    }
                    if (classCode == "SPBOPT" || classCode == "OPTW")
                    {
                        lua.ZM9("param = getParamEx(\"" + classCode + "\", \"" + securityCode + "\", \"VOLATILITY\").param_value", false);
                        security.ZoI = Convert.ToDouble(lua["param"], Culture);
                        lua.ZM9("param = getParamEx(\"" + classCode + "\", \"" + securityCode + "\", \"THEORPRICE\").param_value", false);
                        security.ZoF = Convert.ToDouble(lua["param"], Culture);
                    }
                    // Position prices are refreshed before ZMv publishes the security, and only
                    // for classes that hold depo positions.
                    if (classCode == "TQBR" || classCode == "TQDE" || classCode == "TQPI" || classCode == "FQBR" || classCode == "FQDE" || classCode == "CETS" || classCode == "SPBXM" || classCode == "SPBRU_USD" || classCode == "SPBRU")
                    {
                        UpdatePositionPrices(DepoPositions, securityCode, security);
                    }
                    // The futures price step and step price are set before the cached futures
                    // positions are revalued with this security.
                    if (classCode == "SPBFUT")
                    {
                        lua.ZM9("param = getParamEx(\"SPBFUT\", \"" + securityCode + "\", \"SEC_PRICE_STEP\").param_value", false);
                        security.ZoS = Convert.ToDouble(lua["param"], Culture);
                        lua.ZM9("param = getParamEx(\"SPBFUT\", \"" + securityCode + "\", \"STEPPRICE\").param_value", false);
                        security.ZoB = Convert.ToDouble(lua["param"], Culture);
                        UpdatePositionPrices(FuturesPositions, securityCode, security);
                    }
                    lua.ZM9("param = getParamEx(\"" + classCode + "\", \"" + securityCode + "\", \"LASTCHANGE\").param_value", false);
                    // LASTCHANGE is divided by 100, so 2.5 becomes 0.025.
                    security.Zog = Convert.ToDouble(lua["param"], Culture) / 100.0;
                    lua.ZM9("param = getParamEx(\"" + classCode + "\", \"" + securityCode + "\", \"CHANGE\").param_value", false);
                    security.Zoa = Convert.ToDouble(lua["param"], Culture);
                    lua.ZM9("param = getParamEx(\"" + classCode + "\", \"" + securityCode + "\", \"TRADINGSTATUS\").param_value", false);
                    security.ZM4 = Convert.ToDouble(lua["param"], Culture);
                    ZMw.ZfY.ZMv(security);
                }
                catch (Exception ex)
                {
                    LogError(ex);
                }
                return 0;
            }
        }

        private static DateTime ReadDateTime(Zff table)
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

        private static int OnTrade(nint luaState)
        {
            lock (SyncRoot)
            {
                try
                {
                    using Zff table = new Zff(Zfj.ZMm(luaState, 1), _callbackLua);
                    int flags = (int)(double)table["flags"];
                    string tempInstrumentCode = (string)table["sec_code"];
                    string tempClassCode = (string)table["class_code"];
                    ZM3 trade = new ZM3
                    {
                        ZMw = (long)table.ZM9("trade_num"),
                        ZM4 = (long)table.ZM9("order_num"),
                        ZMK = tempInstrumentCode + "_" + tempClassCode,
                        ZMe = (string)table["account"],
                        ZfG = (double)table["price"],
                        Zff = (int)(double)table["qty"],
                        ZfL = (((flags & 4) != 4) ? 0 : 1),
                        Zfn = (double)table["exchange_comission"],
                        ZfT = (string)table["client_code"],
                        ZfH = (int)(double)table["uid"],
                        Zfc = ReadDateTime((Zff)table["datetime"])
                    };
                    ZMw.ZfY.ZMK(trade);
                }
                catch (Exception ex)
                {
                    LogError(ex);
                }
                return 0;
            }
        }

        private static int OnOrder(nint luaState)
        {
            lock (SyncRoot)
            {
                try
                {
                    using Zff table = new Zff(Zfj.ZMm(luaState, 1), _callbackLua);
                    int flags = (int)(double)table["flags"];
                    string tempInstrumentCode = (string)table["sec_code"];
                    string tempClassCode = (string)table["class_code"];
                    ZMv order = new ZMv
                    {
                        ZMw = (long)(double)table["trans_id"],
                        ZM4 = (long)table.ZM9("order_num"),
                        ZMK = tempInstrumentCode + "_" + tempClassCode,
                        ZMe = (string)table["account"],
                        Zfc = (((flags & 8) == 8) ? 2 : 1),
                        Zff = (double)table["price"],
                        ZfT = (int)(double)table["qty"],
                        ZfH = (int)(double)table["visible"],
                        Zft = (int)(double)table["balance"],
                        ZfW = (((flags & 4) != 4) ? 0 : 1),
                        ZfV = (string)table["client_code"],
                        Zf9 = (int)(double)table["uid"],
                        ZfG = ReadDateTime((Zff)table["datetime"]),
                        ZfC = ReadDateTime((Zff)table["withdraw_datetime"])
                    };
                    // Bit 1 gives state 1 and bit 2 gives state 2. With neither bit set the state
                    // is 3, and bit 1 wins if both are set. The last test is always true when
                    // reached.
                    if ((flags & 1) == 1)
                    {
                        order.Zfr = 1;
                    }
                    else if ((flags & 2) == 2)
                    {
                        order.Zfr = 2;
                    }
                    else if ((flags & 2) != 2 && (flags & 1) != 1)
                    {
                        order.Zfr = 3;
                    }
                    ZMw.ZfY.ZM6(order);
                }
                catch (Exception ex)
                {
                    LogError(ex);
                }
                return 0;
            }
        }

        private static int OnStopOrder(nint luaState)
        {
            lock (SyncRoot)
            {
                try
                {
                    using Zff table = new Zff(Zfj.ZMm(luaState, 1), _callbackLua);
                    int flags = (int)(double)table["flags"];
                    string tempInstrumentCode = (string)table["sec_code"];
                    string tempClassCode = (string)table["class_code"];
                    ZMv order = new ZMv
                    {
                        ZMw = (long)(double)table["trans_id"],
                        ZM4 = (long)table.ZM9("order_num"),
                        ZMK = tempInstrumentCode + "_" + tempClassCode,
                        ZMe = (string)table["account"],
                        Zfc = 3,
                        Zff = (double)table["price"],
                        ZfT = (int)(double)table["qty"],
                        Zft = (int)(double)table["balance"],
                        ZfW = (((flags & 4) != 4) ? 0 : 1),
                        ZfV = (string)table["client_code"],
                        Zf9 = (int)(double)table["uid"],
                        ZfC = ReadDateTime((Zff)table["withdraw_datetime"])
                    };
                    if ((flags & 1) == 1)
                    {
                        order.Zfr = 1;
                    }
                    else if ((flags & 2) == 2)
                    {
                        order.Zfr = 2;
                    }
                    else if ((flags & 2) != 2 && (flags & 1) != 1)
                    {
                        order.Zfr = 3;
                    }
                    int stopOrderType = (int)(double)table["stop_order_type"];
                    if (stopOrderType == 1)
                    {
                        order.Zfc = 4;
                        order.ZfL = (double)table["condition_price"];
                    }
                    else if (stopOrderType == 9)
                    {
                        // For condition type 9 the kind depends on the order price. A positive
                        // price gives 4, otherwise 3. Both condition prices are copied.
                        order.Zfc = ((order.Zff > 0.0) ? 4 : 3);
                        order.ZfL = (double)table["condition_price2"];
                        order.Zfn = (double)table["condition_price"];
                    }
                    long orderDate = (long)(double)table["orderdate"];
                    long orderTime = (long)(double)table["ordertime"];
                    // orderdate is packed as YYYYMMDD. Dividing by 10000 gives the year, and the
                    // remainder MMDD is split by 100 into month and day.
                    long year = orderDate / 10000;
                    long day = orderDate - year * 10000;
                    long month = day / 100;
                    day -= month * 100;
                    // ordertime is packed as HHMMSS. For example, 93015 gives hour 9 and remainder
                    // 3015, which is minute 30 and second 15.
                    long hour = orderTime / 10000;
                    long second = orderTime - hour * 10000;
                    long minute = second / 100;
                    second -= minute * 100;
                    order.ZfG = new DateTime((int)year, (int)month, (int)day, (int)hour, (int)minute, (int)second);
                    ZMw.ZfY.ZMz(order);
                }
                catch (Exception ex)
                {
                    LogError(ex);
                }
                return 0;
            }
        }

        private static int OnTransReply(nint luaState)
        {
            lock (SyncRoot)
            {
                try
                {
                    using (Zff table = new Zff(Zfj.ZMm(luaState, 1), _callbackLua))
                    {
                        if (table["order_num"] != null)
                        {
                            int status = (int)(double)table["status"];
                            ZMz reply = new ZMz
                            {
                                ZMw = (long)(double)table["trans_id"],
                                Zfc = (status != 3),
                                ZfG = (string)table["result_msg"],
                                ZM4 = ((status == 3) ? (long)table.ZM9("order_num") : 0L)
                            };
                            ZMw.ZfY.Zfx(reply);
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
        /// Backslashes are escaped first. Otherwise the backslashes added for quotes would be
        /// doubled again.
        /// </summary>
        private static string EscapeLuaString(string value)
        {
            return value?.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        /// <summary>
        /// Builds a Lua script that fills table t and calls sendTransaction. The value of ZMw picks
        /// the action: 1 new order, 2 new stop order, 3 cancel order, 4 cancel stop order.
        /// </summary>
        private static string BuildTransactionScript(Zfc order, Zfl lua)
        {
            Dictionary<string, string> fields = new Dictionary<string, string>
            {
                { "TRANS_ID", order.ZM4.ToString("F0") },
                { "CLASSCODE", order.ZfL },
                { "SECCODE", order.Zff }
            };
            string orderType = "L";
            // For derivatives a market intent is sent as a limit at the exchange price bound,
            // PRICEMAX for buys and PRICEMIN for sells. The exception is a stop order (ZMw 2),
            // which gets type M and price 0. Other classes simply use type M.
            if (order.ZfV == 1)
            {
                if (order.ZfL == "SPBFUT" || order.ZfL == "SPBOPT" || order.ZfL == "OPTW")
                {
                    if (order.ZMw == 2)
                    {
                        order.Zfn = 0.0;
                        orderType = "M";
                    }
                    else if (order.Zfr == 0)
                    {
                        lua.ZM9("price_max = getParamEx(\"" + order.ZfL + "\", \"" + order.Zff + "\", \"PRICEMAX\").param_value", false);
                        order.Zfn = Convert.ToDouble(lua["price_max"], Culture);
                    }
                    else
                    {
                        lua.ZM9("price_min = getParamEx(\"" + order.ZfL + "\", \"" + order.Zff + "\", \"PRICEMIN\").param_value", false);
                        order.Zfn = Convert.ToDouble(lua["price_min"], Culture);
                    }
                }
                else
                {
                    orderType = "M";
                }
            }
            switch (order.ZMw)
            {
                case 1:
                    // Long-lived derivative orders use the terminal's alternative form, which has
                    // localized field names. These keys and values must match the terminal's form
                    // text exactly.
                    if (order.ZfP && (order.ZfL == "SPBFUT" || order.ZfL == "SPBOPT" || order.ZfL == "OPTW"))
                    {
                        lua.ZM9("exp_date = getParamEx(\"" + order.ZfL + "\", \"" + order.Zff + "\", \"EXPDATE\").param_value", false);
                        string expirationDate = (string)lua["exp_date"];
                        // The first eight characters of EXPDATE are kept, and an explicit ZfC date
                        // overrides them.
                        expirationDate = expirationDate.Substring(0, 8);
                        if (order.ZfC != DateTime.MinValue)
                        {
                            expirationDate = order.ZfC.ToString("yyyyMMdd");
                        }
                        fields.Remove("SECCODE");
                        fields.Add("ACTION", "Ввод заявки");
                        fields.Add("Класс", order.ZfL);
                        fields.Add("Инструмент", order.Zff);
                        fields.Add("Торговый счет", order.ZMK);
                        fields.Add("Тип", (orderType == "L") ? "Лимитированная" : "Рыночная");
                        fields.Add("К/П", (order.Zfr == 0) ? "Покупка" : "Продажа");
                        // Prices are formatted with ZfW decimals taken from Zf9. For example, Zf9
                        // = 2 and 123.456 give "123.46".
                        fields.Add("Цена", order.Zfn.ToString("F" + order.Zf9.ToString()));
                        fields.Add("Количество", order.ZfW.ToString("F0"));
                        fields.Add("Условие исполнения", "Поставить в очередь");
                        fields.Add("Переносить заявку", "Да");
                        fields.Add("Дата экспирации", expirationDate);
                    }
                    else
                    {
                        fields.Add("ACCOUNT", order.ZMK);
                        // A trailing '/' is appended to the client code for ordinary new orders,
                        // but not for stop orders.
                        fields.Add("CLIENT_CODE", order.r + "/");
                        fields.Add("ACTION", "NEW_ORDER");
                        fields.Add("TYPE", orderType);
                        fields.Add("OPERATION", (order.Zfr == 0) ? "B" : "S");
                        fields.Add("PRICE", order.Zfn.ToString("F" + order.Zf9.ToString()));
                        fields.Add("QUANTITY", order.ZfW.ToString("F0"));
                    }
                    break;
                case 2:
                    fields.Add("ACCOUNT", order.ZMK);
                    fields.Add("CLIENT_CODE", order.r);
                    fields.Add("ACTION", "NEW_STOP_ORDER");
                    fields.Add("OPERATION", (order.Zfr == 0) ? "B" : "S");
                    fields.Add("QUANTITY", order.ZfW.ToString("F0"));
                    // Without Zf3 the order is a plain stop: a market variant uses the
                    // take-profit-and-stop-limit kind with STOPPRICE2, and a limit variant gets
                    // PRICE plus STOPPRICE.
                    if (!order.Zf3)
                    {
                        if (orderType == "M")
                        {
                            fields.Add("STOP_ORDER_KIND", "TAKE_PROFIT_AND_STOP_LIMIT_ORDER");
                            fields.Add("MARKET_STOP_LIMIT", "YES");
                            fields.Add("STOPPRICE2", order.ZfT.ToString("F" + order.Zf9.ToString()));
                        }
                        else
                        {
                            fields.Add("PRICE", order.Zfn.ToString("F" + order.Zf9.ToString()));
                            fields.Add("STOPPRICE", order.ZfT.ToString("F" + order.Zf9.ToString()));
                        }
                    }
                    else
                    {
                        fields.Add("STOP_ORDER_KIND", "TAKE_PROFIT_AND_STOP_LIMIT_ORDER");
                        // Each half of the combined order is added only when its price is
                        // positive, so a zero price leaves that half out.
                        if (order.ZfT > 0.0)
                        {
                            fields.Add("STOPPRICE2", order.ZfT.ToString("F" + order.Zf9.ToString()));
                            if (orderType == "M")
                            {
                                fields.Add("MARKET_STOP_LIMIT", "YES");
                            }
                            else
                            {
                                fields.Add("PRICE", order.Zfn.ToString("F" + order.Zf9.ToString()));
                            }
                        }
                        if (order.ZfH > 0.0)
                        {
                            fields.Add("STOPPRICE", order.ZfH.ToString("F" + order.Zf9.ToString()));
                            // A non-negative Zft is sent as a spread in price units with a zero
                            // offset. A negative value switches to a market take-profit.
                            if (order.Zft >= 0.0)
                            {
                                fields.Add("OFFSET", "0");
                                fields.Add("OFFSET_UNITS", "PRICE_UNITS");
                                fields.Add("SPREAD", order.Zft.ToString("F" + order.Zf9.ToString()));
                                fields.Add("SPREAD_UNITS", "PRICE_UNITS");
                            }
                            else
                            {
                                fields.Add("MARKET_TAKE_PROFIT", "YES");
                            }
                        }
                    }
                    if (order.ZfP)
                    {
                        // The order defaults to good-till-cancelled unless a date is set.
                        string expiryDate = "GTC";
                        if (order.ZfC != DateTime.MinValue)
                        {
                            expiryDate = order.ZfC.ToString("yyyyMMdd");
                        }
                        fields.Add("EXPIRY_DATE", expiryDate);
                    }
                    break;
                case 3:
                    fields.Add("ACTION", "KILL_ORDER");
                    fields.Add("ORDER_KEY", order.ZMe.ToString("F0"));
                    break;
                case 4:
                    fields.Add("ACTION", "KILL_STOP_ORDER");
                    fields.Add("STOP_ORDER_KEY", order.ZMe.ToString("F0"));
                    break;
            }
            StringBuilder script = new StringBuilder();
            script.AppendLine("t = {}");
            foreach (KeyValuePair<string, string> field in fields)
            {
                // Every value is written as a quoted Lua string, and escaping keeps quotes or
                // backslashes inside a value from ending the literal.
                script.AppendLine("t[\"" + EscapeLuaString(field.Key) + "\"] = \"" + EscapeLuaString(field.Value) + "\"");
            }
            script.AppendLine("sendTransaction(t)");
            return script.ToString();
        }

        /// <summary>
        /// Null commands are ignored. Any failure while building or sending is logged, so the
        /// polling loop keeps running.
        /// </summary>
        private static void SendTransaction(Zfl lua, Zfc order)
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
                        lua.ZM9(script, false);
                    }
                }
                catch (Exception ex)
                {
                    LogError(ex);
                }
            }
        }

        private static void SubscribeQuotes(Zfl lua, ZM1 symbol)
        {
            lock (SyncRoot)
            {
                if (symbol == null)
                {
                    return;
                }
                try
                {
                    // Class and security are passed to the subscription in that order.
                    string script = "Subscribe_Level_II_Quotes(\"" + symbol.ZMe + "\", \"" + symbol.ZM4 + "\")";
                    lua.ZM9(script, false);
                }
                catch (Exception ex)
                {
                    LogError(ex);
                }
            }
        }

        /// <summary>
        /// Returns the qualifying client codes joined with '|', each followed by a separator. For
        /// example, "A|B|". The result is empty if none qualify or an error occurs, and an error
        /// part-way keeps the codes already appended.
        /// </summary>
        private static string GetUcpClientCodes(Zfl lua, List<string> clientCodes, string firmId)
        {
            StringBuilder result = new StringBuilder("");
            try
            {
                foreach (string clientCode in clientCodes)
                {
                    bool skip;
                    if (IsUcpClient(lua, firmId, clientCode))
                    {
                        // A UCP client counts only if it has a trade account.
                        skip = string.IsNullOrEmpty(GetTradeAccountByClientCode(lua, firmId, clientCode));
                    }
                    else
                    {
                        lua.ZM9("portfolio_table = getPortfolioInfoEx(\"" + firmId + "\", \"" + clientCode + "\", 0)", false);
                        using (Zff portfolio = (Zff)lua["portfolio_table"])
                        {
                            // For other clients, portfolios of client_type "10" are left out.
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

        private static bool IsUcpClient(Zfl lua, string firmId, string clientCode)
        {
            lua.ZM9("isUcp = isUcpClient(\"" + firmId + "\", \"" + clientCode + "\")", false);
            return (int)lua["isUcp"] != 0;
        }

        private static string GetClientCodeByTradeAccount(Zfl lua, string firmId, string tradeAccount)
        {
            lua.ZM9("isUcp = getClientCodeByTrdAcc(\"" + firmId + "\", \"" + tradeAccount + "\")", false);
            return lua["isUcp"] as string;
        }

        private static string GetTradeAccountByClientCode(Zfl lua, string firmId, string clientCode)
        {
            lua.ZM9("fortsUcpAccount = getTrdAccByClientCode(\"" + firmId + "\", \"" + clientCode + "\")", false);
            return lua["fortsUcpAccount"] as string;
        }

        /// <summary>
        /// Sends the initial snapshot in a fixed order: symbols, accounts, trades, orders, stop
        /// orders, futures limits, futures positions, money limits, depo limits. Each block is
        /// wrapped separately, so one failure does not stop the rest. Zf2 is always called at the
        /// end.
        /// </summary>
        private static void LoadTables(Zfl lua)
        {
            lock (SyncRoot)
            {
                try
                {
                    List<ZM1> symbols = new List<ZM1>();
                    lua.ZM9("symbols_count = getNumberOf(\"securities\")", false);
                    int symbolCount = (int)(double)lua["symbols_count"];
                    for (int i = 0; i < symbolCount; i++)
                    {
                        lua.ZM9($"symbol_table = getItem(\"securities\", {i})", false);
                        using Zff symbolTable = (Zff)lua["symbol_table"];
                        string classCode = (string)symbolTable["class_code"];
                        // Only the listed classes become symbols, and every other class is
                        // skipped.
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
                                    ZM1 symbol = new ZM1
                                    {
                                        ZMw = code + "_" + classCode,
                                        ZM4 = code,
                                        ZMe = classCode
                                    };
                                    symbols.Add(symbol);
                                    break;
                                }
                        }
                    }
                    ZMw.ZfY.ZMN(symbols.ToArray());
                }
                catch (Exception ex)
                {
                    LogError(ex);
                }
                List<string> clientCodes = new List<string>();
                try
                {
                    lua.ZM9("codes_count = getNumberOf(\"client_codes\")", false);
                    int codeCount = (int)(double)lua["codes_count"];
                    for (int i = 0; i < codeCount; i++)
                    {
                        lua.ZM9($"client_code = getItem(\"client_codes\", {i})", false);
                        string clientCode = (string)lua["client_code"];
                        // Empty client codes are dropped before the UCP lookups.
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
                    List<ZMC> accounts = new List<ZMC>();
                    lua.ZM9("accounts_count = getNumberOf(\"trade_accounts\")", false);
                    int accountCount = (int)(double)lua["accounts_count"];
                    for (int i = 0; i < accountCount; i++)
                    {
                        lua.ZM9($"account_table = getItem(\"trade_accounts\", {i})", false);
                        using Zff accountTable = (Zff)lua["account_table"];
                        string classCodes = (string)accountTable["class_codes"];
                        bool isFutures = classCodes.Contains("SPBFUT");
                        if (string.IsNullOrEmpty(classCodes))
                        {
                            continue;
                        }
                        _ = (string)accountTable["firmid"];
                        string accountId = (string)accountTable["trdaccid"];
                        // Futures accounts use their own account id as the portfolio. Other
                        // accounts get the '|' list of qualifying client codes for their firm.
                        string ucpPortfolio = (isFutures ? accountId : GetUcpClientCodes(lua, clientCodes, (string)accountTable["firmid"]));
                        ZMC account = new ZMC
                        {
                            ZMw = accountId,
                            ZM4 = accountId,
                            ZMe = classCodes,
                            ZMK = ucpPortfolio
                        };
                        accounts.Add(account);
                    }
                    ZMw.ZfY.ZMe(accounts.ToArray());
                }
                catch (Exception ex)
                {
                    LogError(ex);
                }
                try
                {
                    lua.ZM9("trades_count = getNumberOf(\"trades\")", false);
                    int tradeCount = (int)(double)lua["trades_count"];
                    for (int i = 0; i < tradeCount; i++)
                    {
                        lua.ZM9($"trade_table = getItem(\"trades\", {i})", false);
                        using Zff tradeTable = (Zff)lua["trade_table"];
                        int flags = (int)(double)tradeTable["flags"];
                        string tempInstrumentCode = (string)tradeTable["sec_code"];
                        string tempClassCode = (string)tradeTable["class_code"];
                        ZM3 trade = new ZM3
                        {
                            ZMw = (long)tradeTable.ZM9("trade_num"),
                            ZM4 = (long)tradeTable.ZM9("order_num"),
                            ZMK = tempInstrumentCode + "_" + tempClassCode,
                            ZMe = (string)tradeTable["account"],
                            ZfG = (double)tradeTable["price"],
                            Zff = (int)(double)tradeTable["qty"],
                            ZfL = (((flags & 4) != 4) ? 0 : 1),
                            Zfn = (double)tradeTable["exchange_comission"],
                            ZfT = (string)tradeTable["client_code"],
                            ZfH = (int)(double)tradeTable["uid"],
                            Zft = true,
                            Zfc = ReadDateTime((Zff)tradeTable["datetime"])
                        };
                        ZMw.ZfY.ZMK(trade);
                    }
                }
                catch (Exception ex)
                {
                    LogError(ex);
                }
                try
                {
                    lua.ZM9("orders_count = getNumberOf(\"orders\")", false);
                    int orderCount = (int)(double)lua["orders_count"];
                    for (int i = 0; i < orderCount; i++)
                    {
                        lua.ZM9($"order_table = getItem(\"orders\", {i})", false);
                        using Zff orderTable = (Zff)lua["order_table"];
                        int flags = (int)(double)orderTable["flags"];
                        string tempInstrumentCode2 = (string)orderTable["sec_code"];
                        string tempClassCode2 = (string)orderTable["class_code"];
                        ZMv order = new ZMv
                        {
                            ZMw = (long)(double)orderTable["trans_id"],
                            ZM4 = (long)orderTable.ZM9("order_num"),
                            ZMK = tempInstrumentCode2 + "_" + tempClassCode2,
                            ZMe = (string)orderTable["account"],
                            Zfc = (((flags & 8) == 8) ? 2 : 1),
                            Zff = (double)orderTable["price"],
                            ZfT = (int)(double)orderTable["qty"],
                            ZfH = (int)(double)orderTable["visible"],
                            Zft = (int)(double)orderTable["balance"],
                            ZfW = (((flags & 4) != 4) ? 0 : 1),
                            ZfV = (string)orderTable["client_code"],
                            Zf9 = (int)(double)orderTable["uid"],
                            ZfP = true,
                            ZfG = ReadDateTime((Zff)orderTable["datetime"]),
                            ZfC = ReadDateTime((Zff)orderTable["withdraw_datetime"])
                        };
                        if ((flags & 1) == 1)
                        {
                            order.Zfr = 1;
                        }
                        else if ((flags & 2) == 2)
                        {
                            order.Zfr = 2;
                        }
                        else if ((flags & 2) != 2 && (flags & 1) != 1)
                        {
                            order.Zfr = 3;
                        }
                        ZMw.ZfY.ZM6(order);
                    }
                }
                catch (Exception ex)
                {
                    LogError(ex);
                }
                try
                {
                    lua.ZM9("stop_orders_count = getNumberOf(\"stop_orders\")", false);
                    int stopOrderCount = (int)(double)lua["stop_orders_count"];
                    for (int i = 0; i < stopOrderCount; i++)
                    {
                        lua.ZM9($"stop_order_table = getItem(\"stop_orders\", {i})", false);
                        using Zff stopOrderTable = (Zff)lua["stop_order_table"];
                        int flags = (int)(double)stopOrderTable["flags"];
                        string tempInstrumentCode3 = (string)stopOrderTable["sec_code"];
                        string tempClassCode3 = (string)stopOrderTable["class_code"];
                        ZMv stopOrder = new ZMv
                        {
                            ZMw = (long)(double)stopOrderTable["trans_id"],
                            ZM4 = (long)stopOrderTable.ZM9("order_num"),
                            ZMK = tempInstrumentCode3 + "_" + tempClassCode3,
                            ZMe = (string)stopOrderTable["account"],
                            Zfc = 3,
                            Zff = (double)stopOrderTable["price"],
                            ZfL = (double)stopOrderTable["condition_price"],
                            ZfT = (int)(double)stopOrderTable["qty"],
                            Zft = (int)(double)stopOrderTable["balance"],
                            ZfW = (((flags & 4) != 4) ? 0 : 1),
                            ZfV = (string)stopOrderTable["client_code"],
                            Zf9 = (int)(double)stopOrderTable["uid"],
                            ZfP = true,
                            ZfC = ReadDateTime((Zff)stopOrderTable["withdraw_datetime"])
                        };
                        if ((flags & 1) == 1)
                        {
                            stopOrder.Zfr = 1;
                        }
                        else if ((flags & 2) == 2)
                        {
                            stopOrder.Zfr = 2;
                        }
                        else if ((flags & 2) != 2 && (flags & 1) != 1)
                        {
                            stopOrder.Zfr = 3;
                        }
                        int stopOrderType = (int)(double)stopOrderTable["stop_order_type"];
                        if (stopOrderType == 1)
                        {
                            stopOrder.Zfc = 4;
                            stopOrder.ZfL = (double)stopOrderTable["condition_price"];
                        }
                        else if (stopOrderType == 9)
                        {
                            stopOrder.Zfc = 3;
                            stopOrder.ZfL = (double)stopOrderTable["condition_price2"];
                        }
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
                        stopOrder.ZfG = new DateTime((int)year, (int)month, (int)day, (int)hour, (int)minute, (int)second);
                        ZMw.ZfY.ZMz(stopOrder);
                    }
                }
                catch (Exception ex)
                {
                    LogError(ex);
                }
                try
                {
                    lua.ZM9("fut_limits_count = getNumberOf(\"futures_client_limits\")", false);
                    int futuresLimitCount = (int)(double)lua["fut_limits_count"];
                    for (int i = 0; i < futuresLimitCount; i++)
                    {
                        lua.ZM9($"fut_limits_table = getItem(\"futures_client_limits\", {i})", false);
                        using Zff limitTable = (Zff)lua["fut_limits_table"];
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
                        ZM6 balance = new ZM6
                        {
                            ZMw = account,
                            ZM4 = account,
                            ZMe = currency,
                            ZMK = limit,
                            Zfc = used,
                            ZfG = limit - used,
                            Zff = (double)limitTable["varmargin"],
                            ZfT = (double)limitTable["ts_comission"]
                        };
                        ZMw.ZfY.Zfc(balance);
                    }
                }
                catch (Exception ex)
                {
                    LogError(ex);
                }
                try
                {
                    lua.ZM9("fut_pos_count = getNumberOf(\"futures_client_holding\")", false);
                    int futuresPositionCount = (int)(double)lua["fut_pos_count"];
                    for (int i = 0; i < futuresPositionCount; i++)
                    {
                        lua.ZM9($"fut_pos_table = getItem(\"futures_client_holding\", {i})", false);
                        using Zff positionTable = (Zff)lua["fut_pos_table"];
                        string securityCode = (string)positionTable["sec_code"];
                        string account = (string)positionTable["trdaccid"];
                        int totalNet = (int)(double)positionTable["totalnet"];
                        double averagePrice = (double)positionTable["avrposnprice"];
                        ZMK position = new ZMK
                        {
                            ZM1 = $"{securityCode}_{account}",
                            ZM6 = securityCode,
                            ZMA = account,
                            Zfx = totalNet,
                            Zfl = averagePrice,
                            Zf0 = true
                        };
                        if (totalNet != 0)
                        {
                            _callbackLua.ZM9("param = getParamEx(\"SPBFUT\", \"" + securityCode + "\", \"SEC_PRICE_STEP\").param_value", false);
                            double priceStep = Convert.ToDouble(_callbackLua["param"], Culture);
                            _callbackLua.ZM9("param = getParamEx(\"SPBFUT\", \"" + securityCode + "\", \"STEPPRICE\").param_value", false);
                            double stepPrice = Convert.ToDouble(_callbackLua["param"], Culture);
                            _callbackLua.ZM9("param = getParamEx(\"SPBFUT\", \"" + securityCode + "\", \"BID\").param_value", false);
                            double bid = Convert.ToDouble(_callbackLua["param"], Culture);
                            _callbackLua.ZM9("param = getParamEx(\"SPBFUT\", \"" + securityCode + "\", \"OFFER\").param_value", false);
                            double offer = Convert.ToDouble(_callbackLua["param"], Culture);
                            _callbackLua.ZM9("param = getParamEx(\"SPBFUT\", \"" + securityCode + "\", \"PREVPRICE\").param_value", false);
                            double previousPrice = Convert.ToDouble(_callbackLua["param"], Culture);
                            position.ZMq(bid, offer, previousPrice, priceStep, stepPrice);
                        }
                        UpdatePosition(FuturesPositions, position);
                        ZMw.ZfY.Zfi(position);
                    }
                }
                catch (Exception ex)
                {
                    LogError(ex);
                }
                try
                {
                    lua.ZM9("money_limits_count = getNumberOf(\"money_limits\")", false);
                    int moneyLimitCount = (int)(double)lua["money_limits_count"];
                    for (int i = 0; i < moneyLimitCount; i++)
                    {
                        lua.ZM9($"money_limit_table = getItem(\"money_limits\", {i})", false);
                        using Zff limitTable = (Zff)lua["money_limit_table"];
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
                        ZM6 balance = new ZM6
                        {
                            ZMw = balanceId,
                            ZM4 = clientCode,
                            ZMe = currency,
                            ZMK = currentBalance,
                            Zfc = locked,
                            ZfG = currentBalance - locked,
                            ZfL = limitKind,
                            Zfn = leverage,
                            ZfH = clientCode
                        };
                        ZMw.ZfY.Zfc(balance);
                    }
                }
                catch (Exception ex)
                {
                    LogError(ex);
                }
                try
                {
                    lua.ZM9("depo_limits_count = getNumberOf(\"depo_limits\")", false);
                    int depoLimitCount = (int)(double)lua["depo_limits_count"];
                    for (int i = 0; i < depoLimitCount; i++)
                    {
                        lua.ZM9($"money_limit_table = getItem(\"depo_limits\", {i})", false);
                        using Zff limitTable = (Zff)lua["money_limit_table"];
                        int limitKind = (int)(double)limitTable["limit_kind"];
                        if (limitKind < 0)
                        {
                            continue;
                        }
                        string securityCode = (string)limitTable["sec_code"];
                        string account = (string)limitTable["trdaccid"];
                        string clientCode = (string)limitTable["client_code"];
                        ZMK position = new ZMK
                        {
                            ZM1 = $"{securityCode}_{account}_{clientCode}_{limitKind}",
                            ZM6 = securityCode,
                            ZMA = account,
                            Zfu = limitKind,
                            Zfx = (int)(double)limitTable["currentbal"],
                            Zfl = (double)limitTable["awg_position_price"],
                            ZfR = clientCode
                        };
                        UpdatePosition(DepoPositions, position);
                        ZMw.ZfY.Zfi(position);
                    }
                }
                catch (Exception ex)
                {
                    LogError(ex);
                }
                ZMw.ZfY.Zf2();
            }
        }

        /// <summary>
        /// Script entry point run by the terminal on its own thread. It polls the command queue
        /// every 5 ms and runs each command on the main-thread Lua state until OnStop sets
        /// _stopped. It then disposes that state and returns.
        /// </summary>
        private static int Main(nint luaState)
        {
            _stopped = false;
            _mainLua = new Zfl(luaState);
            // _stopped is also set by OnStop on the callback thread. The short sleep keeps the
            // loop from spinning.
            while (!_stopped)
            {
                foreach (Zfi command in ZMw.ZfY.ZfO())
                {
                    switch (command.ZM9)
                    {
                        case 1:
                            SendTransaction(_mainLua, command.ZMw as Zfc);
                            break;
                        case 2:
                            SubscribeQuotes(_mainLua, command.ZMw as ZM1);
                            break;
                        case 5:
                            LoadTables(_mainLua);
                            break;
                        case 4:
                            {
                                ZM1 symbol = command.ZMw as ZM1;
                                // The command payload is assumed to be a symbol. Class and code
                                // are passed in that order.
                                UpdateSecurityParams(_mainLua, symbol.ZMe, symbol.ZM4);
                                break;
                            }
                    }
                }
                Thread.Sleep(5);
            }
            _mainLua.Dispose();
            return 0;
        }

        /// <summary>
        /// The three entry points differ only in the Zfj.ZfQ value set before registration.
        /// </summary>
        private static int InitializeModule(nint luaState)
        {
            Zfj.ZfQ = false;
            RegisterCallbacks(luaState);
            return 0;
        }

        private static int InitializeModuleLegacy(nint luaState)
        {
            Zfj.ZfQ = false;
            RegisterCallbacks(luaState);
            return 0;
        }

        private static int InitializeModuleExtended(nint luaState)
        {
            Zfj.ZfQ = true;
            RegisterCallbacks(luaState);
            return 0;
        }

        private static void RegisterCallbacks(nint luaState)
        {
            // The delegates stay in static fields because native code keeps only raw function
            // pointers to them. Without a managed reference the garbage collector could reclaim a
            // delegate while the terminal still calls it.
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
            // These names must match the terminal's callback and entry-point names exactly, or the
            // engine never calls them.
            Zfj.ZM9(luaState, "main", _mainCallback);
            Zfj.ZM9(luaState, "OnInit", _onInitCallback);
            Zfj.ZM9(luaState, "OnStop", _onStopCallback);
            Zfj.ZM9(luaState, "OnConnected", _onConnectedCallback);
            Zfj.ZM9(luaState, "OnDisconnected", _onDisconnectedCallback);
            Zfj.ZM9(luaState, "OnFuturesClientHolding", _onFuturesClientHoldingCallback);
            Zfj.ZM9(luaState, "OnFuturesLimitChange", _onFuturesLimitChangeCallback);
            Zfj.ZM9(luaState, "OnMoneyLimit", _onMoneyLimitCallback);
            Zfj.ZM9(luaState, "OnDepoLimit", _onDepoLimitCallback);
            Zfj.ZM9(luaState, "OnAllTrade", _onAllTradeCallback);
            Zfj.ZM9(luaState, "OnQuote", _onQuoteCallback);
            Zfj.ZM9(luaState, "OnParam", _onParamCallback);
            Zfj.ZM9(luaState, "OnTrade", _onTradeCallback);
            Zfj.ZM9(luaState, "OnOrder", _onOrderCallback);
            Zfj.ZM9(luaState, "OnStopOrder", _onStopOrderCallback);
            Zfj.ZM9(luaState, "OnTransReply", _onTransReplyCallback);
        }
    }
}
