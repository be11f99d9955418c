/*
 * Data contract for one trading command sent as a transaction. Cmd picks the action from the Cmd*
 * constants, and Side and Type take the Side* and Type* constants. The remaining members supply
 * order identifiers, the instrument, prices, quantity and expiry. Every property is a plain field
 * wrapper, so nothing checks that a value fits its command.
 */
using System;
using System.Runtime.Serialization;

namespace SelreNia.Quik
{
	[DataContract(Name = "QuikTrans", Namespace = "http://schemas.datacontract.org/2004/07/SelreNia.Quik")]
	internal sealed class QuikTrans
	{
		/// <summary>
		/// Cmd codes. Cmd is a plain int, so a value outside 0 to 4 still serializes unchanged.
		/// </summary>
		public const int CmdNewOrder = 0;

		public const int CmdCancelOrder = 1;

		public const int CmdModifyOrder = 2;

		public const int CmdNewStopOrder = 3;

		public const int CmdCancelStopOrder = 4;

		/// <summary>
		/// Side codes. An unset Side defaults to 0, which is the buy code.
		/// </summary>
		public const int SideBuy = 0;

		public const int SideSell = 1;

		/// <summary>
		/// Type codes. As with Side and Cmd, a freshly built object reads 0 here, which is the
		/// limit code.
		/// </summary>
		public const int TypeLimit = 0;

		public const int TypeMarket = 1;

		private int _cmd;

		[DataMember(Name = "Cmd")]
		public int Cmd
		{
			get => _cmd;
			set => _cmd = value;
		}

		/// <summary>
		/// TransID and OrderID reappear under the same contract names on QuikTransReply.
		/// </summary>
		private long _transId;
		
		[DataMember(Name = "TransID")]
		public long TransID
		{
			get => _transId;
			set => _transId = value;
		}

		private long _orderId;
		
		[DataMember(Name = "OrderID")]
		public long OrderID
		{
			get => _orderId;
			set => _orderId = value;
		}

		private string _account;

		[DataMember(Name = "Account")]
		public string Account
		{
			get => _account;
			set => _account = value;
		}

		private string _clientCode;

		[DataMember(Name = "ClientCode")]
		public string ClientCode
		{
			get => _clientCode;
			set => _clientCode = value;
		}

		private string _symbolId;

		[DataMember(Name = "SymbolID")]
		public string SymbolID
		{
			get => _symbolId;
			set => _symbolId = value;
		}

		private string _secSymbol;

		[DataMember(Name = "SecSymbol")]
		public string SecSymbol
		{
			get => _secSymbol;
			set => _secSymbol = value;
		}

		private string _secClass;

		[DataMember(Name = "SecClass")]
		public string SecClass
		{
			get => _secClass;
			set => _secClass = value;
		}

		/// <summary>
		/// Prices are doubles and are not rounded here; Precision is carried alongside as a
		/// separate int.
		/// </summary>
		private double _price;

		[DataMember(Name = "Price")]
		public double Price
		{
			get => _price;
			set => _price = value;
		}

		private double _stopPrice;

		[DataMember(Name = "StopPrice")]
		public double StopPrice
		{
			get => _stopPrice;
			set => _stopPrice = value;
		}

		private double _takePrice;

		[DataMember(Name = "TakePrice")]
		public double TakePrice
		{
			get => _takePrice;
			set => _takePrice = value;
		}

		private double _takeSpread;

		[DataMember(Name = "TakeSpread")]
		public double TakeSpread
		{
			get => _takeSpread;
			set => _takeSpread = value;
		}

		private int _quantity;

		[DataMember(Name = "Quantity")]
		public int Quantity
		{
			get => _quantity;
			set => _quantity = value;
		}

		private int _side;

		[DataMember(Name = "Side")]
		public int Side
		{
			get => _side;
			set => _side = value;
		}

		private int _type;

		[DataMember(Name = "Type")]
		public int Type
		{
			get => _type;
			set => _type = value;
		}

		private int _precision;

		[DataMember(Name = "Precision")]
		public int Precision
		{
			get => _precision;
			set => _precision = value;
		}

		private bool _gtc;

		[DataMember(Name = "Gtc")]
		public bool Gtc
		{
			get => _gtc;
			set => _gtc = value;
		}

		/// <summary>
		/// An unset ExpDate stays DateTime.MinValue, and the serializer still writes it.
		/// </summary>
		private DateTime _expDate;

		[DataMember(Name = "ExpDate")]
		public DateTime ExpDate
		{
			get => _expDate;
			set => _expDate = value;
		}

		private bool _tpSl;

		[DataMember(Name = "TpSl")]
		public bool TpSl
		{
			get => _tpSl;
			set => _tpSl = value;
		}
	}
}
