/*
 * Checks the plug-in's internal rules. Private static QuikBridge methods are called through
 * reflection on hand-built inputs. Order and stop-order mapping run through a Session by refiring
 * the script's event tables with changed fields. Transaction building runs the generated Lua on a
 * bare terminal and lists the resulting table. The last test checks, for both bindings, that
 * LuaContext leaves the Lua stack at the height it found.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Quik.Lua;
using Quik.Models;
using QuikTerminal;
using Xunit;
using Quik;

namespace SelreNiaQuik.Lua.Tests
{
    /// <summary>The plug-in's rules, each group in one test.</summary>
    public class RuleTests
    {
        /// <summary>
        /// Looks up a non-public static QuikBridge method by name and invokes it; reflection wraps
        /// any exception the method throws in TargetInvocationException.
        /// </summary>
        static object Call(string method, params object[] arguments) =>
            typeof(QuikBridge).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, arguments);

        [Fact]
        public void UpdatePositionKeepsOnlyOpenPositionsInTheirSecuritysBucket()
        {
            var buckets = new ConcurrentDictionary<string, List<Position>>();
            // Each call files one SHRA position into the shared buckets, which are keyed by
            // symbol; register is the limit kind, and null when it is absent.
            void Update(string id, int quantity, int? register = null) =>
                Call("UpdatePosition", buckets, new Position { PositionId = id, Symbol = "SHRA", Quantity = quantity, Register = register });

            // A flat position of a security without a bucket makes none.
            Update("a", 0, 0);
            Assert.Empty(buckets);
            Update("a", 10, 0);
            Update("b", 5);
            // A known position ID is updated in place: the quantity of a becomes 20, and a stays
            // ahead of b.
            Update("a", 20, 0);
            // A negative limit kind is skipped.
            Update("c", 7, -1);
            Assert.Equal(new[] { ("a", 20), ("b", 5) }, buckets["SHRA"].Select(p => (p.PositionId, p.Quantity)));
            Update("a", 0, 0);
            // Going flat removes a from the bucket, which remains, holding b.
            Assert.Equal(new[] { "b" }, buckets["SHRA"].Select(p => p.PositionId));
        }

        [Fact]
        public void OrderFlagsGiveStateSideAndType()
        {
            using (var session = new Session())
            {
                // Bit 1 active, else bit 2 cancelled, else filled; bit 4 a sale; bit 8 type 2.
                session.Terminal.Run("local o = events[9][3] for _, flags in ipairs({1, 3, 2, 0, 12}) do o.flags, o.trans_id = flags, flags OnOrder(o) end");
                Platform.Await("OnOrder", 5);
                // TransId equals the flags, so each row reads from them. 3 is active because bit 1
                // wins over cancelled, 2 is cancelled, 0 is filled, and 12 = 8 + 4 is a filled
                // sale of type 2. The state codes are 1 active, 2 cancelled and 3 filled.
                Assert.Equal(new[] { (1L, 1, 0, 1), (3, 1, 0, 1), (2, 2, 0, 1), (0, 3, 0, 1), (12, 3, 1, 2) }, Platform.Received<Order>("OnOrder").Select(o => (o.TransId, o.State, o.Side, o.Type)));
            }
        }

        [Fact]
        public void StopOrderKindGivesTypeAndPricesAndItsDateAndTimeAreUnpacked()
        {
            using (var session = new Session())
            {
                // Kind 9 with condition prices 80000 and 82500, at 10:16:20: with no price, then with one; then kind 1 at 9:30:15.
                session.Terminal.Run("local s = events[10][3] s.trans_id = 1 OnStopOrder(s) s.trans_id, s.price = 2, 80900 OnStopOrder(s) s.trans_id, s.stop_order_type, s.ordertime = 3, 1, 93015 OnStopOrder(s)");
                Platform.Await("OnOrder", 3);
                var day = new DateTime(2025, 11, 18);
                // Kind 9 gives type 3 with no price and type 4 with one, with StopPrice 82500 and
                // TakePrice 80000; kind 1 gives type 4 with only StopPrice 80000. The order time
                // 93015 unpacks to 9:30:15 on the day.
                Assert.Equal(new[] { (1L, 3, 82500.0, 80000.0, day.Add(new TimeSpan(10, 16, 20))), (2, 4, 82500, 80000, day.Add(new TimeSpan(10, 16, 20))), (3, 4, 80000, 0, day.Add(new TimeSpan(9, 30, 15))) },
                    Platform.Received<Order>("OnOrder").Select(o => (o.TransId, o.Type, o.StopPrice, o.TakePrice, o.Time)));
            }
        }

        [Fact]
        public void TransactionFieldsFollowTheCommand()
        {
            // A bare terminal with sample.lua loaded and no plug-in, so no session or pipe is
            // involved.
            var terminal = new Terminal(false, "/opt/quik");
            terminal.Run(File.ReadAllText(Platform.Stubs("QuikTerminal/sample.lua")));
            // The binding choice is static, and it is set before a context is built on the
            // terminal's state.
            LuaApi.UseAlternateApi = false;
            var lua = new LuaContext(terminal.State);
            // Runs the script that BuildTransactionScript returns, which fills the global t, then
            // lists the pairs of t sorted so the comparison ignores Lua's table order.
            string Fields(QuikTransaction transaction)
            {
                terminal.Run((string)Call("BuildTransactionScript", transaction, lua));
                return terminal.Run("local s = {} for k, v in pairs(t) do s[#s + 1] = k .. '=' .. v end table.sort(s) return table.concat(s, ' ')");
            }
            QuikTransaction Stock(int command) => new QuikTransaction { Command = command, TransId = 1, Account = "L01", ClientCode = "C1", SecClass = "TQBR", SecSymbol = "SHRA", Price = 271.05, StopPrice = 272, Quantity = 10, Precision = 2 };
            QuikTransaction Futures(int command) => new QuikTransaction { Command = command, TransId = 2, Account = "F01", ClientCode = "C2", SecClass = "SPBFUT", SecSymbol = "FUTZ5", Price = 83000, StopPrice = 80000, Quantity = 1, Side = 1 };
            var gtc = Futures(1);
            gtc.Gtc = true;
            gtc.ExpDate = new DateTime(2025, 12, 19);
            var market = Futures(1);
            market.OrderType = 1;
            var stockMarket = Stock(1);
            stockMarket.OrderType = 1;
            var stopMarket = Futures(2);
            stopMarket.OrderType = 1;
            var takeProfit = Stock(2);
            (takeProfit.TpSl, takeProfit.StopPrice, takeProfit.TakePrice, takeProfit.TakeSpread, takeProfit.Gtc) = (true, 0, 280, -1, true);
            var kill = Stock(3);
            kill.OrderId = 2935213850;
            var killStop = Stock(4);
            killStop.OrderId = 4101;

            // A limit stock buy: Side 0 gives OPERATION=B, and the client code gains a trailing
            // slash on new orders.
            Assert.Equal("ACCOUNT=L01 ACTION=NEW_ORDER CLASSCODE=TQBR CLIENT_CODE=C1/ OPERATION=B PRICE=271.05 QUANTITY=10 SECCODE=SHRA TRANS_ID=1 TYPE=L", Fields(Stock(1)));
            // OrderType 1 on stock only changes TYPE to M; the price is still sent.
            Assert.Equal("ACCOUNT=L01 ACTION=NEW_ORDER CLASSCODE=TQBR CLIENT_CODE=C1/ OPERATION=B PRICE=271.05 QUANTITY=10 SECCODE=SHRA TRANS_ID=1 TYPE=M", Fields(stockMarket));
            // A market futures order is a limit one at the session's bound: PRICEMIN for a sale.
            Assert.Equal("ACCOUNT=F01 ACTION=NEW_ORDER CLASSCODE=SPBFUT CLIENT_CODE=C2/ OPERATION=S PRICE=79000 QUANTITY=1 SECCODE=FUTZ5 TRANS_ID=2 TYPE=L", Fields(market));
            // Gtc with an expiry date switches to the other field names and values, with the date
            // written as yyyyMMdd.
            Assert.Equal("ACTION=Ввод заявки CLASSCODE=SPBFUT TRANS_ID=2 Дата экспирации=20251219 Инструмент=FUTZ5 К/П=Продажа Класс=SPBFUT Количество=1 Переносить заявку=Да Тип=Лимитированная Торговый счет=F01 Условие исполнения=Поставить в очередь Цена=83000", Fields(gtc));
            // A stop order sends STOPPRICE with Precision 2 decimals, so 272 becomes 272.00, and
            // puts no slash after the client code.
            Assert.Equal("ACCOUNT=L01 ACTION=NEW_STOP_ORDER CLASSCODE=TQBR CLIENT_CODE=C1 OPERATION=B PRICE=271.05 QUANTITY=10 SECCODE=SHRA STOPPRICE=272.00 TRANS_ID=1", Fields(Stock(2)));
            // A market stop on futures sends no PRICE; its stop price goes to STOPPRICE2 with
            // MARKET_STOP_LIMIT=YES.
            Assert.Equal("ACCOUNT=F01 ACTION=NEW_STOP_ORDER CLASSCODE=SPBFUT CLIENT_CODE=C2 MARKET_STOP_LIMIT=YES OPERATION=S QUANTITY=1 SECCODE=FUTZ5 STOPPRICE2=80000 STOP_ORDER_KIND=TAKE_PROFIT_AND_STOP_LIMIT_ORDER TRANS_ID=2", Fields(stopMarket));
            // No stop price leaves the stop half out; a negative spread makes the take-profit a market one.
            Assert.Equal("ACCOUNT=L01 ACTION=NEW_STOP_ORDER CLASSCODE=TQBR CLIENT_CODE=C1 EXPIRY_DATE=GTC MARKET_TAKE_PROFIT=YES OPERATION=B QUANTITY=10 SECCODE=SHRA STOPPRICE=280.00 STOP_ORDER_KIND=TAKE_PROFIT_AND_STOP_LIMIT_ORDER TRANS_ID=1", Fields(takeProfit));
            // A cancel carries only the class, the symbol, the transaction ID and the order key,
            // with no account or client code.
            Assert.Equal("ACTION=KILL_ORDER CLASSCODE=TQBR ORDER_KEY=2935213850 SECCODE=SHRA TRANS_ID=1", Fields(kill));
            Assert.Equal("ACTION=KILL_STOP_ORDER CLASSCODE=TQBR SECCODE=SHRA STOP_ORDER_KEY=4101 TRANS_ID=1", Fields(killStop));
            lua.Dispose();
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void LuaContextLeavesTheStackAsItFoundIt(bool lua53)
        {
            // Builds a state for the chosen Lua version and selects the matching binding before
            // any context exists.
            var terminal = new Terminal(lua53, "/opt/quik");
            LuaApi.UseAlternateApi = lua53;
            var lua = new LuaContext(terminal.State);
            // The stack height before any access; every read and write below must leave it
            // unchanged.
            var top = LuaApi.GetTop(terminal.State);

            lua.DoString("t = {n = 2935213817, inner = {name = 'x'}, 'first'}");
            lua["v"] = 1.5;
            lua.DoString("b = true");
            lua["c"] = lua["b"];
            Assert.Equal(true, lua["c"]);
            using (var table = (LuaTable)lua["t"])
            {
                Assert.Equal(2935213817L, table.GetInteger("n"));
                // Dotted keys walk nested tables, and a missing link gives null rather than an
                // error.
                Assert.Equal("x", table["inner.name"]);
                Assert.Null(table["inner.none.deeper"]);
                // GetValue reads the array part by index, and Lua's first element is at 1.
                Assert.Equal("first", table.GetValue(1));
            }
            Assert.Equal(1.5, lua["v"]);
            Assert.Equal(top, LuaApi.GetTop(terminal.State));

            // A failing chunk throws Lua's message, one that does not compile too.
            Assert.Contains("boom", Assert.Throws<Exception>(() => lua.DoString("error('boom')")).Message);
            Assert.Throws<Exception>(() => lua.DoString("x = = 1"));
            // A failing chunk also restores the stack height.
            Assert.Equal(top, LuaApi.GetTop(terminal.State));
            // Releases the tables a dotted read walked through while this binding is selected.
            lua.Dispose();
        }
    }
}
