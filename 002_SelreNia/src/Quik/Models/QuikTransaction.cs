/*
 * Holds one order instruction (command, ids, account and client, security, prices, size, side,
 * order type, expiry and two flags) as a data contract for serialization. The contract is named
 * QuikTrans, and the serialized names come from the DataMember names, which differ from some
 * property names: Command is "Cmd" and OrderType is "Type". Command, Side and OrderType hold plain
 * int codes declared as constants here, and their setters accept any value.
 */
using System.Runtime.Serialization;

namespace Quik.Models
{
	/// <summary>
	/// Name and Namespace set the contract's serialized identity, so changing either changes the
	/// output that any reader of this contract has to match.
	/// </summary>
	[DataContract(Namespace = "http://schemas.datacontract.org/2004/07/SelreNia.Quik", Name = "QuikTrans")]
    internal sealed class QuikTransaction
    {
        /// <summary>
        /// An unset Command is 0, which equals CmdNewOrder.
        /// </summary>
        public const int CmdNewOrder = 0;

        public const int CmdKillOrder = 1;

        public const int CmdChangeOrder = 2;

        public const int CmdMoveOrder = 3;

        public const int CmdCancelAll = 4;

        /// <summary>
        /// An unset Side is 0, which equals SideBuy.
        /// </summary>
        public const int SideBuy = 0;

        public const int SideSell = 1;

        /// <summary>
        /// An unset OrderType is 0, which equals OrderTypeLimit.
        /// </summary>
        public const int OrderTypeLimit = 0;

        public const int OrderTypeMarket = 1;

        /// <summary>
        /// The backing fields carry no DataMember, so only the properties are serialized. A member
        /// absent from incoming data leaves its field at the type default: 0, null, false or
        /// DateTime.MinValue.
        /// </summary>
        private int _command;

        private long _transId;

        private long _orderId;

        private string _account;

        private string _clientCode;

        private string _symbolId;

        private string _secSymbol;

        private string _secClass;

        private double _price;

        private double _stopPrice;

        private double _takePrice;

        private double _takeSpread;

        private int _quantity;

        private int _side;

        private int _orderType;

        private int _precision;

        private bool _gtc;

        private System.DateTime _expDate;

        private bool _tpSl;

        /// <summary>
        /// No member sets Order, so members are written in alphabetical order of their DataMember
        /// names, and renaming one can move it in the output.
        /// </summary>
        [DataMember(Name = "Cmd")]
        public int Command { get { return _command; } set { _command = value; } }

        [DataMember(Name = "TransID")]
        public long TransId { get { return _transId; } set { _transId = value; } }

        [DataMember(Name = "OrderID")]
        public long OrderId { get { return _orderId; } set { _orderId = value; } }

        [DataMember(Name = "Account")]
        public string Account { get { return _account; } set { _account = value; } }

		[DataMember(Name = "ClientCode")]
        public string ClientCode { get { return _clientCode; } set { _clientCode = value; } }

		[DataMember(Name = "SymbolID")]
        public string SymbolId { get { return _symbolId; } set { _symbolId = value; } }

		[DataMember(Name = "SecSymbol")]
        public string SecSymbol { get { return _secSymbol; } set { _secSymbol = value; } }

		[DataMember(Name = "SecClass")]
        public string SecClass { get { return _secClass; } set { _secClass = value; } }

		[DataMember(Name = "Price")]
        public double Price { get { return _price; } set { _price = value; } }

		[DataMember(Name = "StopPrice")]
        public double StopPrice { get { return _stopPrice; } set { _stopPrice = value; } }

		[DataMember(Name = "TakePrice")]
        public double TakePrice { get { return _takePrice; } set { _takePrice = value; } }

		[DataMember(Name = "TakeSpread")]
        public double TakeSpread { get { return _takeSpread; } set { _takeSpread = value; } }

        [DataMember(Name = "Quantity")]
        public int Quantity { get { return _quantity; } set { _quantity = value; } }

        [DataMember(Name = "Side")]
        public int Side { get { return _side; } set { _side = value; } }

        [DataMember(Name = "Type")]
        public int OrderType { get { return _orderType; } set { _orderType = value; } }

        [DataMember(Name = "Precision")]
        public int Precision { get { return _precision; } set { _precision = value; } }

		[DataMember(Name = "Gtc")]
        public bool Gtc { get { return _gtc; } set { _gtc = value; } }

		[DataMember(Name = "ExpDate")]
        public System.DateTime ExpDate { get { return _expDate; } set { _expDate = value; } }

		[DataMember(Name = "TpSl")]
        public bool TpSl { get { return _tpSl; } set { _tpSl = value; } }
    }
}
