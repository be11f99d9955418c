-- Sample data for the Quik terminal stand-in (what the fields mean: terminal.lua). Two shares in
-- TQBR, a futures contract in SPBFUT and a bond in TQOB, a class the plug-in skips; a stock trade
-- account and a futures one. The events are timed for stubs/Platform/samples/quik-demo.txt, the
-- platform stand-in started a second before this terminal: they fire while the platform sends no
-- request (RequestData at 2 s, registrations at 3.5 s, transactions from 9.5 s). The tests of
-- the plug-in's Lua side (tests/SelreNiaQuik.Lua.Tests) run on this data and fire events by number.
local function at(hour, min, sec, ms, mcs)
  return {year = 2025, month = 11, day = 18, hour = hour, min = min, sec = sec, ms = ms, mcs = mcs or ms * 1000}
end

info = {VERSION = "8.13.0.106"}
connected = true

local stock_firm, stock_account = "MC0002500000", "L01-00000F00"
local futures_firm, futures_account = "SPBFUT000000", "SPBFUT00K21"

tables = {
  securities = {
    {code = "SHRA", class_code = "TQBR", name = "Share A"},
    {code = "SHRB", class_code = "TQBR", name = "Share B"},
    {code = "FUTZ5", class_code = "SPBFUT", name = "Futures Z5"},
    {code = "BND01", class_code = "TQOB", name = "Bond 01"},
  },
  client_codes = {"10001", "10002", "10003"},
  trade_accounts = {
    {firmid = stock_firm, trdaccid = stock_account, class_codes = "|TQBR|TQOB|"},
    {firmid = futures_firm, trdaccid = futures_account, class_codes = "|SPBFUT|"},
  },
  trades = {
    {trade_num = 2935213817, order_num = 2935213800, sec_code = "SHRA", class_code = "TQBR", account = stock_account,
     client_code = "10001", price = 270.15, qty = 10, flags = 0, exchange_comission = 1.35, uid = 7, datetime = at(10, 2, 11, 125)},
    {trade_num = 2935213818, order_num = 2935213801, sec_code = "FUTZ5", class_code = "SPBFUT", account = futures_account,
     client_code = "10002", price = 81520, qty = 3, flags = 0, exchange_comission = 6.2, uid = 7, datetime = at(10, 3, 40, 500)},
  },
  orders = {
    {trans_id = 11, order_num = 2935213850, sec_code = "SHRA", class_code = "TQBR", account = stock_account, client_code = "10001",
     flags = 1 + 8, price = 268.5, qty = 5, visible = 5, balance = 5, uid = 7, datetime = at(10, 5, 0, 0), withdraw_datetime = at(0, 0, 0, 0)},
    {trans_id = 12, order_num = 2935213851, sec_code = "SHRB", class_code = "TQBR", account = stock_account, client_code = "10001",
     flags = 2 + 4 + 8, price = 131.2, qty = 20, visible = 20, balance = 20, uid = 7, datetime = at(10, 6, 0, 0), withdraw_datetime = at(10, 7, 30, 0)},
    {trans_id = 13, order_num = 2935213801, sec_code = "FUTZ5", class_code = "SPBFUT", account = futures_account, client_code = "10002",
     flags = 0, price = 0, qty = 3, visible = 3, balance = 0, uid = 7, datetime = at(10, 3, 40, 0), withdraw_datetime = at(0, 0, 0, 0)},
  },
  stop_orders = {
    {trans_id = 21, order_num = 4101, sec_code = "SHRA", class_code = "TQBR", account = stock_account, client_code = "10001",
     flags = 1 + 4, stop_order_type = 1, price = 265, condition_price = 266, condition_price2 = 0, qty = 10, balance = 10, uid = 7,
     orderdate = 20251118, ordertime = 93015, withdraw_datetime = at(0, 0, 0, 0)},
    {trans_id = 22, order_num = 4102, sec_code = "FUTZ5", class_code = "SPBFUT", account = futures_account, client_code = "10002",
     flags = 1 + 4, stop_order_type = 9, price = 80900, condition_price = 83000, condition_price2 = 81000, qty = 3, balance = 3, uid = 7,
     orderdate = 20251118, ordertime = 100512, withdraw_datetime = at(0, 0, 0, 0)},
  },
  futures_client_limits = {
    {firmid = futures_firm, trdaccid = futures_account, limit_type = 0, currcode = "SUR", cbplimit = 500000, cbplused = 123000,
     varmargin = 1520.5, ts_comission = 12.4},
  },
  futures_client_holding = {
    {firmid = futures_firm, trdaccid = futures_account, sec_code = "FUTZ5", totalnet = 3, avrposnprice = 81520},
  },
  money_limits = {
    {firmid = stock_firm, client_code = "10001", currcode = "SUR", limit_kind = 0, currentbal = 150000.5, locked = 1342.5, leverage = 1},
    {firmid = stock_firm, client_code = "10001", currcode = "SUR", limit_kind = 2, currentbal = 148649.75, locked = 0, leverage = 1},
  },
  depo_limits = {
    {firmid = stock_firm, sec_code = "SHRA", trdaccid = stock_account, client_code = "10001", limit_kind = 0, currentbal = 100, awg_position_price = 270.15},
    {firmid = stock_firm, sec_code = "SHRB", trdaccid = stock_account, client_code = "10001", limit_kind = 0, currentbal = 50, awg_position_price = 129.8},
  },
}

params = {
  TQBR = {
    SHRA = {TRADINGSTATUS = 1, BID = 271.1, BIDDEPTH = 120, BidDepthT = 5400, NumBids = 310, OFFER = 271.2, OFFERDEPTH = 75,
            OfferDepthT = 6100, NumOffers = 290, QTY = 10, VOLTODAY = 1250300, NUMTRADES = 15230, VALTODAY = 338000000,
            LAST = 271.15, TIME = 101530, HIGH = 272.4, LOW = 268.9, OPEN = 269.5, PREVPRICE = 269.3, LASTCHANGE = 0.69,
            CHANGE = 1.85, SEC_PRICE_STEP = 0.01},
    SHRB = {TRADINGSTATUS = 1, BID = 131.1, BIDDEPTH = 40, BidDepthT = 2100, NumBids = 120, OFFER = 131.15, OFFERDEPTH = 60,
            OfferDepthT = 2500, NumOffers = 140, QTY = 1, VOLTODAY = 402000, NUMTRADES = 5120, VALTODAY = 52700000,
            LAST = 131.12, TIME = 101528, HIGH = 132, LOW = 130.4, OPEN = 130.9, PREVPRICE = 130.7, LASTCHANGE = 0.32,
            CHANGE = 0.42, SEC_PRICE_STEP = 0.01},
  },
  SPBFUT = {
    FUTZ5 = {TRADINGSTATUS = 1, BUYDEPO = 9850.3, SELLDEPO = 9790.1, PRICEMAX = 84000, PRICEMIN = 79000, NUMCONTRACTS = 1540000,
             BID = 81600, BIDDEPTH = 12, BidDepthT = 5300, NumBids = 800, OFFER = 81610, OFFERDEPTH = 9, OfferDepthT = 4900,
             NumOffers = 760, QTY = 2, VOLTODAY = 910000, NUMTRADES = 120400, VALTODAY = 74300000000, LAST = 81605,
             TIME = 101531, HIGH = 81900, LOW = 81200, CLPRICE = 81450, PREVPRICE = 81430, LASTCHANGE = 0.21, CHANGE = 175,
             SEC_PRICE_STEP = 1, STEPPRICE = 1, EXPDATE = 20251218},
  },
}

level2 = {
  TQBR = {
    SHRA = {bid_count = "3", offer_count = "2",
            bid = {{price = "271.00", quantity = "300"}, {price = "271.05", quantity = "40"}, {price = "271.10", quantity = "120"}},
            offer = {{price = "271.20", quantity = "75"}, {price = "271.25", quantity = "210"}}},
    SHRB = {bid_count = "1", offer_count = "1", bid = {{price = "131.10", quantity = "40"}}, offer = {{price = "131.15", quantity = "60"}}},
  },
}

clients = {
  [stock_firm] = {
    ["10001"] = {ucp = false, portfolio = {client_type = "1"}},
    ["10002"] = {ucp = true, trade_account = futures_account},
    ["10003"] = {ucp = false, portfolio = {client_type = "10"}},
  },
}

events = {
  {1.5, "OnConnected"},
  -- After RequestData and the registrations of SHRA (ticks, quotes, security) and FUTZ5 (security).
  {3.5, "OnAllTrade", {sec_code = "SHRA", class_code = "TQBR", price = 271.15, qty = 4, flags = 2, open_interest = 0, datetime = at(10, 15, 30, 250, 250123)}},
  {0.2, "OnAllTrade", {sec_code = "SHRA", class_code = "TQBR", price = 271.1, qty = 7, flags = 1, open_interest = 0, datetime = at(10, 15, 30, 612, 612004)}},
  -- Ticks of a symbol the platform did not register for ticks: not sent.
  {0.2, "OnAllTrade", {sec_code = "SHRB", class_code = "TQBR", price = 131.12, qty = 1, flags = 2, open_interest = 0, datetime = at(10, 15, 31, 5)}},
  {0.2, "OnQuote", "TQBR", "SHRA"},
  -- A quote for a symbol the platform did not register for quotes: dropped.
  {0.2, "OnQuote", "TQBR", "SHRB"},
  {0.2, function()
    params.TQBR.SHRA.LAST, params.TQBR.SHRA.BID, params.TQBR.SHRA.OFFER, params.TQBR.SHRA.TIME = 272, 271.95, 272.05, 101545
    OnParam("TQBR", "SHRA")
  end},
  {0.2, "OnTrade", {trade_num = 2935213901, order_num = 2935213850, sec_code = "SHRA", class_code = "TQBR", account = stock_account,
                    client_code = "10001", price = 268.5, qty = 5, flags = 4, exchange_comission = 0.67, uid = 7, datetime = at(10, 16, 2, 40)}},
  {0.2, "OnOrder", {trans_id = 11, order_num = 2935213850, sec_code = "SHRA", class_code = "TQBR", account = stock_account, client_code = "10001",
                    flags = 8, price = 268.5, qty = 5, visible = 5, balance = 0, uid = 7, datetime = at(10, 5, 0, 0), withdraw_datetime = at(0, 0, 0, 0)}},
  {0.2, "OnStopOrder", {trans_id = 23, order_num = 4103, sec_code = "FUTZ5", class_code = "SPBFUT", account = futures_account, client_code = "10002",
                        flags = 1, stop_order_type = 9, price = 0, condition_price = 80000, condition_price2 = 82500, qty = 1, balance = 1, uid = 7,
                        orderdate = 20251118, ordertime = 101620, withdraw_datetime = at(0, 0, 0, 0)}},
  {0.2, "OnTransReply", {trans_id = 103, status = 3, order_num = 2935214000, result_msg = "Order 2935214000 registered"}},
  {0.2, "OnTransReply", {trans_id = 104, status = 4, order_num = 0, result_msg = "Not enough funds"}},
  {0.2, "OnMoneyLimit", {firmid = stock_firm, client_code = "10001", currcode = "SUR", limit_kind = 0, currentbal = 151342.5,
                         locked = 0, leverage = 1}},
  -- SHRA sold out: the position goes flat and leaves its bucket, so OnParam below sends none.
  {0.2, "OnDepoLimit", {firmid = stock_firm, sec_code = "SHRA", trdaccid = stock_account, client_code = "10001", limit_kind = 0, currentbal = 0,
                        awg_position_price = 0}},
  {0.2, "OnFuturesLimitChange", {firmid = futures_firm, trdaccid = futures_account, limit_type = 0, currcode = "SUR", cbplimit = 500000,
                                 cbplused = 0, varmargin = 2450, ts_comission = 18.6}},
  {0.2, "OnFuturesClientHolding", {firmid = futures_firm, trdaccid = futures_account, sec_code = "FUTZ5", totalnet = 0, avrposnprice = 0}},
  -- A holding in a contract the terminal has no parameters for: getParamEx fails, the plug-in logs it.
  {0.2, "OnFuturesClientHolding", {firmid = futures_firm, trdaccid = futures_account, sec_code = "FUTH6", totalnet = 2, avrposnprice = 82100}},
  {0.2, "OnParam", "TQBR", "SHRA"},
  {0.2, "OnParam", "SPBFUT", "FUTZ5"},
  -- After the platform's transactions.
  {4.8, "OnDisconnected"},
}
