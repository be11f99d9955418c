/*
 * Defines the data contracts that the bridge exchanges with its peers: account portfolio state,
 * open positions, trade requests and their replies, fills, orders, market data subscriptions,
 * ticks and depth-of-market snapshots. Each class is a plain holder whose private fields are
 * exposed through public properties marked with DataMember, and the serializer reads and writes
 * those properties under fixed wire names. All of them share one contract namespace, so the Name
 * and Namespace strings, not the C# names, decide how a peer matches them. Side, type, command and
 * state codes are plain int constants rather than enums, so the wire carries bare integers.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace Mt5Bridge
{
    /// <summary>
    /// The wire name Mt5Portfolio differs from the C# class name, so renaming the class leaves the
    /// contract unchanged, while editing Name or Namespace breaks any peer that expects the current
    /// names. Because no DataMember sets Order, DataContractSerializer writes members in
    /// alphabetical order of their wire names.
    /// </summary>
    [DataContract(Name = "Mt5Portfolio", Namespace = "http://schemas.datacontract.org/2004/07/SelreNia.Mt5")]
    sealed class Portfolio
    {
        /// <summary>
        /// The fields hold the values only. Serialization goes through the public properties, whose
        /// DataMember attributes carry the wire names.
        /// </summary>
        private string _portfolioID;
        private string _account;
        private string _currency;
        private double _balance;
        private double _usedMargin;
        private double _freeMargin;
        private double _unrealizedPnl;
        private double _comission;

        /// <summary>
        /// None of the members set IsRequired, so an element missing from incoming data leaves the
        /// default in place: null for strings and 0 for doubles.
        /// </summary>
        [DataMember(Name = "PortfolioID")]
        public string PortfolioID
        {
            get { return _portfolioID; }
            set { _portfolioID = value; }
        }

        [DataMember(Name = "Account")]
        public string Account
        {
            get { return _account; }
            set { _account = value; }
        }

        [DataMember(Name = "Currency")]
        public string Currency
        {
            get { return _currency; }
            set { _currency = value; }
        }

        [DataMember(Name = "Balance")]
        public double Balance
        {
            get { return _balance; }
            set { _balance = value; }
        }

        [DataMember(Name = "UsedMargin")]
        public double UsedMargin
        {
            get { return _usedMargin; }
            set { _usedMargin = value; }
        }

        [DataMember(Name = "FreeMargin")]
        public double FreeMargin
        {
            get { return _freeMargin; }
            set { _freeMargin = value; }
        }

        [DataMember(Name = "UnrealizedPnl")]
        public double UnrealizedPnl
        {
            get { return _unrealizedPnl; }
            set { _unrealizedPnl = value; }
        }

        /// <summary>
        /// The wire name is spelled Comission. Changing that string, even to fix the spelling,
        /// changes the contract peers read.
        /// </summary>
        [DataMember(Name = "Comission")]
        public double Comission
        {
            get { return _comission; }
            set { _comission = value; }
        }
    };

    /// <summary>
    /// This is serialized as Mt5Position in the shared namespace. PosNumID is a 64-bit number held
    /// beside the string PositionID. The code does not tie the two together.
    /// </summary>
    [DataContract(Name = "Mt5Position", Namespace = "http://schemas.datacontract.org/2004/07/SelreNia.Mt5")]
    sealed class Position
    {
        private string _positionID;
        private Int64 _posNumID;
        private string _account;
        private string _symbol;
        /// <summary>
        /// The backing field is named _signedQuantity but is exposed as the Quantity property and
        /// the Quantity wire member. Nothing here checks or enforces its sign.
        /// </summary>
        private double _signedQuantity;
        private double _avgPrice;
        private double _slPrice;
        private double _tpPrice;
        private double _unrealizedPnl;

        [DataMember(Name = "PositionID")]
        public string PositionID
        {
            get { return _positionID; }
            set { _positionID = value; }
        }

        [DataMember(Name = "PosNumID")]
        public Int64 PosNumID
        {
            get { return _posNumID; }
            set { _posNumID = value; }
        }

        [DataMember(Name = "Account")]
        public string Account
        {
            get { return _account; }
            set { _account = value; }
        }

        [DataMember(Name = "Symbol")]
        public string Symbol
        {
            get { return _symbol; }
            set { _symbol = value; }
        }

        /// <summary>
        /// The C# property name and the wire name both differ from the field name, so searching for
        /// the field will not find the serialized name.
        /// </summary>
        [DataMember(Name = "Quantity")]
        public double Quantity
        {
            get { return _signedQuantity; }
            set { _signedQuantity = value; }
        }

        [DataMember(Name = "AvgPrice")]
        public double AvgPrice
        {
            get { return _avgPrice; }
            set { _avgPrice = value; }
        }

        [DataMember(Name = "SlPrice")]
        public double SlPrice
        {
            get { return _slPrice; }
            set { _slPrice = value; }
        }

        [DataMember(Name = "TpPrice")]
        public double TpPrice
        {
            get { return _tpPrice; }
            set { _tpPrice = value; }
        }

        [DataMember(Name = "UnrealizedPnl")]
        public double UnrealizedPnl
        {
            get { return _unrealizedPnl; }
            set { _unrealizedPnl = value; }
        }
    };

    /// <summary>
    /// This is sent as Mt5Trans, which differs from the class name TradeRequest. Cmd selects the
    /// operation from the Cmd constants. The other members are read according to that command, but
    /// nothing in the class enforces which ones must be filled in.
    /// </summary>
    [DataContract(Name = "Mt5Trans", Namespace = "http://schemas.datacontract.org/2004/07/SelreNia.Mt5")]
    sealed class TradeRequest
    {
         /// <summary>
         /// With these values, a request whose Cmd was never set or was missing on the wire has Cmd
         /// 0 and therefore reads as CmdOrderSend.
         /// </summary>
         public const int CmdOrderSend = 0;
        public const int CmdOrderDelete = 1;
        public const int CmdOrderCheck = 2;
        public const int CmdOrderModify = 3;
        public const int CmdSubscribeTicks = 4;
        public const int CmdUnsubscribeTicks = 5;

        /// <summary>
        /// These Side values match the Buy/Sell constants in Trade and Order. All three sets must
        /// keep the same numbers, because the integer is what crosses the wire.
        /// </summary>
        public const int Buy = 0;
        public const int Sell = 1;

        /// <summary>
        /// Only Market and Limit are defined here, while Order also defines Stop as 2 and StopLimit
        /// as 3. A request with Type 2 is still valid on the wire, but it has no named constant in
        /// this class.
        /// </summary>
        public const int Market = 0;
        public const int Limit = 1;

        /// <summary>
        /// Defaults are Cmd 0, Side 0 (Buy) and Type 0 (Market). A freshly built request is
        /// therefore a market buy send until set otherwise. Gtc defaults to false.
        /// </summary>
        private int _cmd;
        private Int64 _transID;
        private Int64 _orderID;
        private string _account;
        private string _symbol;
        private double _price;
        private double _stopPrice;
        private double _quantity;
        private int _side;
        private int _type;
        private bool _gtc;

        /// <summary>
        /// Stored as a raw int. Values outside 0 to 5 are accepted and serialized unchanged.
        /// </summary>
        [DataMember(Name = "Cmd")]
        public int Cmd
        {
            get { return _cmd; }
            set { _cmd = value; }
        }

        [DataMember(Name = "TransID")]
        public Int64 TransID
        {
            get { return _transID; }
            set { _transID = value; }
        }

        [DataMember(Name = "OrderID")]
        public Int64 OrderID
        {
            get { return _orderID; }
            set { _orderID = value; }
        }

        [DataMember(Name = "Account")]
        public string Account
        {
            get { return _account; }
            set { _account = value; }
        }

        [DataMember(Name = "Symbol")]
        public string Symbol
        {
            get { return _symbol; }
            set { _symbol = value; }
        }

        [DataMember(Name = "Price")]
        public double Price
        {
            get { return _price; }
            set { _price = value; }
        }

        [DataMember(Name = "StopPrice")]
        public double StopPrice
        {
            get { return _stopPrice; }
            set { _stopPrice = value; }
        }

        [DataMember(Name = "Quantity")]
        public double Quantity
        {
            get { return _quantity; }
            set { _quantity = value; }
        }

        [DataMember(Name = "Side")]
        public int Side
        {
            get { return _side; }
            set { _side = value; }
        }

        [DataMember(Name = "Type")]
        public int Type
        {
            get { return _type; }
            set { _type = value; }
        }

        [DataMember(Name = "Gtc")]
        public bool Gtc
        {
            get { return _gtc; }
            set { _gtc = value; }
        }
    };

    /// <summary>
    /// This is the reply contract, sent as Mt5TransReply. It carries TransID and OrderID, the same
    /// ids as TradeRequest, plus two independent pairs of error flag and message.
    /// </summary>
    [DataContract(Name = "Mt5TransReply", Namespace = "http://schemas.datacontract.org/2004/07/SelreNia.Mt5")]
    sealed class TransReply
    {
        private Int64 _transID;
        private Int64 _orderID;
        /// <summary>
        /// Error with Msg and ServerError with ServerMsg are separate pairs. Either flag can be
        /// true on its own, and each message stays null when it is absent from the data.
        /// </summary>
        private bool _error;
        private string _msg;
        private bool _serverError;
        private string _serverMsg;

        [DataMember(Name = "TransID")]
        public Int64 TransID
        {
            get { return _transID; }
            set { _transID = value; }
        }

        [DataMember(Name = "OrderID")]
        public Int64 OrderID
        {
            get { return _orderID; }
            set { _orderID = value; }
        }

        [DataMember(Name = "Error")]
        public bool Error
        {
            get { return _error; }
            set { _error = value; }
        }

        [DataMember(Name = "Msg")]
        public string Msg
        {
            get { return _msg; }
            set { _msg = value; }
        }

        [DataMember(Name = "ServerError")]
        public bool ServerError
        {
            get { return _serverError; }
            set { _serverError = value; }
        }

        [DataMember(Name = "ServerMsg")]
        public string ServerMsg
        {
            get { return _serverMsg; }
            set { _serverMsg = value; }
        }
    };

    /// <summary>
    /// This is a fill record, sent as Mt5Trade. It carries the OrderID of the order it belongs to,
    /// along with its own TradeID.
    /// </summary>
    [DataContract(Name = "Mt5Trade", Namespace = "http://schemas.datacontract.org/2004/07/SelreNia.Mt5")]
    sealed class Trade
    {
        public const int Buy = 0;
        public const int Sell = 1;

        private Int64 _tradeID;
        private Int64 _orderID;
        private string _account;
        private string _symbol;
        /// <summary>
        /// Time is a bare Int64. Its unit and epoch are not defined by this class, so reader and
        /// writer must agree on them.
        /// </summary>
        private Int64 _time;
        private double _price;
        private double _quantity;
        private int _side;
        private double _comission;
        private double _realizedPnl;
        /// <summary>
        /// IsHistory is a plain flag with no logic attached here. It defaults to false when it is
        /// missing from the data.
        /// </summary>
        private bool _isHistory;

        [DataMember(Name = "TradeID")]
        public Int64 TradeID
        {
            get { return _tradeID; }
            set { _tradeID = value; }
        }

        [DataMember(Name = "OrderID")]
        public Int64 OrderID
        {
            get { return _orderID; }
            set { _orderID = value; }
        }

        [DataMember(Name = "Account")]
        public string Account
        {
            get { return _account; }
            set { _account = value; }
        }

        [DataMember(Name = "Symbol")]
        public string Symbol
        {
            get { return _symbol; }
            set { _symbol = value; }
        }

        [DataMember(Name = "Time")]
        public Int64 Time
        {
            get { return _time; }
            set { _time = value; }
        }

        [DataMember(Name = "Price")]
        public double Price
        {
            get { return _price; }
            set { _price = value; }
        }

        [DataMember(Name = "Quantity")]
        public double Quantity
        {
            get { return _quantity; }
            set { _quantity = value; }
        }

        [DataMember(Name = "Side")]
        public int Side
        {
            get { return _side; }
            set { _side = value; }
        }

        [DataMember(Name = "Comission")]
        public double Comission
        {
            get { return _comission; }
            set { _comission = value; }
        }

        [DataMember(Name = "RealizedPnl")]
        public double RealizedPnl
        {
            get { return _realizedPnl; }
            set { _realizedPnl = value; }
        }

        [DataMember(Name = "IsHistory")]
        public bool IsHistory
        {
            get { return _isHistory; }
            set { _isHistory = value; }
        }
    };

    /// <summary>
    /// This is an order snapshot, sent as Mt5Order. It carries both the TransID of the request that
    /// created it and the OrderID.
    /// </summary>
    [DataContract(Name = "Mt5Order", Namespace = "http://schemas.datacontract.org/2004/07/SelreNia.Mt5")]
    sealed class Order
    {
        /// <summary>
        /// Since State defaults to 0, an order whose State was never set or was missing on the wire
        /// reads as StateNew.
        /// </summary>
        public const int StateNew = 0;
        public const int StatePartial = 1;
        public const int StateFilled = 2;
        public const int StateCancelled = 3;
        public const int StateRejected = 4;

        /// <summary>
        /// These must stay numerically equal to the Buy/Sell constants in TradeRequest and Trade.
        /// Side 0 means Buy in all three classes.
        /// </summary>
        public const int Buy = 0;
        public const int Sell = 1;

        /// <summary>
        /// Market and Limit share the values 0 and 1 with TradeRequest. Stop and StopLimit exist
        /// only here.
        /// </summary>
        public const int Market = 0;
        public const int Limit = 1;
        public const int Stop = 2;
        public const int StopLimit = 3;

        private Int64 _transID;
        private Int64 _orderID;
        private string _account;
        private string _symbol;
        private int _type;
        private Int64 _time;
        private double _price;
        private double _stopPrice;
        private double _quantity;
        /// <summary>
        /// Remaining sits beside Quantity, but nothing in this class derives one from the other.
        /// For example, setting Quantity to 10 leaves Remaining at whatever it was, 0 by default.
        /// </summary>
        private double _remaining;
        private int _side;
        private int _state;
        private bool _isHistory;

        [DataMember(Name = "TransID")]
        public Int64 TransID
        {
            get { return _transID; }
            set { _transID = value; }
        }

        [DataMember(Name = "OrderID")]
        public Int64 OrderID
        {
            get { return _orderID; }
            set { _orderID = value; }
        }

        [DataMember(Name = "Account")]
        public string Account
        {
            get { return _account; }
            set { _account = value; }
        }

        [DataMember(Name = "Symbol")]
        public string Symbol
        {
            get { return _symbol; }
            set { _symbol = value; }
        }

        [DataMember(Name = "Type")]
        public int Type
        {
            get { return _type; }
            set { _type = value; }
        }

        [DataMember(Name = "Time")]
        public Int64 Time
        {
            get { return _time; }
            set { _time = value; }
        }

        [DataMember(Name = "Price")]
        public double Price
        {
            get { return _price; }
            set { _price = value; }
        }

        [DataMember(Name = "StopPrice")]
        public double StopPrice
        {
            get { return _stopPrice; }
            set { _stopPrice = value; }
        }

        [DataMember(Name = "Quantity")]
        public double Quantity
        {
            get { return _quantity; }
            set { _quantity = value; }
        }

        [DataMember(Name = "Remaining")]
        public double Remaining
        {
            get { return _remaining; }
            set { _remaining = value; }
        }

        [DataMember(Name = "Side")]
        public int Side
        {
            get { return _side; }
            set { _side = value; }
        }

        /// <summary>
        /// Stored as a raw int. Nothing in the class checks that it falls in the StateNew to
        /// StateRejected range of 0 to 4.
        /// </summary>
        [DataMember(Name = "State")]
        public int State
        {
            get { return _state; }
            set { _state = value; }
        }

        [DataMember(Name = "IsHistory")]
        public bool IsHistory
        {
            get { return _isHistory; }
            set { _isHistory = value; }
        }
    };

    /// <summary>
    /// This is sent as Mt5Sub and names one Symbol. Level1, Level2 and Ticks are independent flags,
    /// and all three are false when unset.
    /// </summary>
    [DataContract(Name = "Mt5Sub", Namespace = "http://schemas.datacontract.org/2004/07/SelreNia.Mt5")]
    sealed class Subscription
    {
        private string _symbol;
        /// <summary>
        /// Each flag is a separate bool, so any combination of the three can be sent, including all
        /// false.
        /// </summary>
        private bool _level1;
        private bool _level2;
        private bool _ticks;

        [DataMember(Name = "Symbol")]
        public string Symbol
        {
            get { return _symbol; }
            set { _symbol = value; }
        }

        [DataMember(Name = "Level1")]
        public bool Level1
        {
            get { return _level1; }
            set { _level1 = value; }
        }

        [DataMember(Name = "Level2")]
        public bool Level2
        {
            get { return _level2; }
            set { _level2 = value; }
        }

        [DataMember(Name = "Ticks")]
        public bool Ticks
        {
            get { return _ticks; }
            set { _ticks = value; }
        }
    };

    /// <summary>
    /// This is sent as Mt5Tick. It carries both a bid/ask pair and a Price/Size/Side trade print in
    /// one contract. Forex is a plain flag, and the class itself does not decide which fields are
    /// filled in.
    /// </summary>
    [DataContract(Name = "Mt5Tick", Namespace = "http://schemas.datacontract.org/2004/07/SelreNia.Mt5")]
    sealed class Tick
    {
        /// <summary>
        /// These constants share their values with the Side member of this class. Because they take
        /// the names Bid and Ask, the price properties cannot use those names, since C# forbids two
        /// members of one type with the same name.
        /// </summary>
        public const int Bid = 0;
        public const int Ask = 1;

        private bool _forex;
        private string _symbol;
        private Int64 _time;
        private double _bid;
        private double _ask;
        private double _price;
        private Int64 _size;
        private int _side;
        private Int64 _openInt;

        [DataMember(Name = "Forex")]
        public bool Forex
        {
            get { return _forex; }
            set { _forex = value; }
        }

        [DataMember(Name = "Symbol")]
        public string Symbol
        {
            get { return _symbol; }
            set { _symbol = value; }
        }

        [DataMember(Name = "Time")]
        public Int64 Time
        {
            get { return _time; }
            set { _time = value; }
        }

        /// <summary>
        /// The C# property is BidPrice, but the wire name stays Bid through the DataMember Name, so
        /// the serialized form still says Bid.
        /// </summary>
        [DataMember(Name = "Bid")]
        public double BidPrice
        {
            get { return _bid; }
            set { _bid = value; }
        }

        [DataMember(Name = "Ask")]
        public double AskPrice
        {
            get { return _ask; }
            set { _ask = value; }
        }

        [DataMember(Name = "Price")]
        public double Price
        {
            get { return _price; }
            set { _price = value; }
        }

        [DataMember(Name = "Size")]
        public Int64 Size
        {
            get { return _size; }
            set { _size = value; }
        }

        [DataMember(Name = "Side")]
        public int Side
        {
            get { return _side; }
            set { _side = value; }
        }

        [DataMember(Name = "OpenInt")]
        public Int64 OpenInt
        {
            get { return _openInt; }
            set { _openInt = value; }
        }
    };

    /// <summary>
    /// This is sent as Mt5Dom and holds a list of DomLevel entries for one symbol.
    /// </summary>
    [DataContract(Name = "Mt5Dom", Namespace = "http://schemas.datacontract.org/2004/07/SelreNia.Mt5")]
    sealed class DomSnapshot
    {
        private bool _forex;
        private string _symbol;
        /// <summary>
        /// The list is the only reference-type collection among these contracts. Its entries are
        /// serialized in list order.
        /// </summary>
        private List<DomLevel> _quotes;

        [DataMember(Name = "Forex")]
        public bool Forex
        {
            get { return _forex; }
            set { _forex = value; }
        }

        [DataMember(Name = "Symbol")]
        public string Symbol
        {
            get { return _symbol; }
            set { _symbol = value; }
        }

        [DataMember(Name = "Quotes")]
        public List<DomLevel> Quotes
        {
            get { return _quotes; }
            set { _quotes = value; }
        }

        /// <summary>
        /// DataContractSerializer does not run constructors when it deserializes. This
        /// initialization only applies to snapshots built in code. A received snapshot whose data
        /// lacks a Quotes element has Quotes set to null rather than an empty list.
        /// </summary>
        public DomSnapshot()
        {
            // This goes through the property setter. A snapshot created with new therefore starts
            // with an empty, non-null list that callers can add to directly.
            Quotes = new List<DomLevel>();
        }
    };
}
