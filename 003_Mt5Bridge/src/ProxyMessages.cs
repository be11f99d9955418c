using System.Runtime.Serialization;

namespace Mt5Bridge
{
	/// <summary>
	/// Mt5 Account
	/// </summary>
	[DataContract(Name = "Mt5Account", Namespace = "http://schemas.datacontract.org/2004/07/SelreNia.Mt5")]
	internal sealed class Mt5Account
	{
		/// <summary>
		/// Login
		/// </summary>
		[DataMember(Name = "Account")]
		public string Account { get; set; }

		/// <summary>
		/// Group name
		/// </summary>
		[DataMember(Name = "Classes")]
		public string Classes { get; set; }

		/// <summary>
		/// Hedging
		/// </summary>
		[DataMember(Name = "IsHedgingAllowed")]
		public bool IsHedgingAllowed { get; set; }

		/// <summary>
		/// AccountTradeAllowed
		/// </summary>
		[DataMember(Name = "AccountTradeAllowed")]
		public bool AccountTradeAllowed { get; set; }

		/// <summary>
		/// AccountTradeExpert
		/// </summary>
		[DataMember(Name = "AccountTradeExpert")]
		public bool AccountTradeExpert { get; set; }

		/// <summary>
		/// MqlTradeAllowed
		/// </summary>
		[DataMember(Name = "MqlTradeAllowed")]
		public bool MqlTradeAllowed { get; set; }

		/// <summary>
		/// TerminalTradeAllowed
		/// </summary>
		[DataMember(Name = "TerminalTradeAllowed")]
		public bool TerminalTradeAllowed { get; set; }
	}

	/// <summary>
	/// Mt5 Symbol
	/// </summary>
	[DataContract(Name = "Mt5Symbol", Namespace = "http://schemas.datacontract.org/2004/07/SelreNia.Mt5")]
	internal class Mt5Symbol
	{
		/// <summary>
		/// Symbol
		/// </summary>
		[DataMember(Name = "Symbol")]
		public string Symbol { get; set; }

		/// <summary>
		/// Group name
		/// </summary>
		[DataMember(Name = "Class")]
		public string Class { get; set; }

		/// <summary>
		/// Contract size
		/// </summary>
		[DataMember(Name = "ContractSize")]
		public double ContractSize { get; set; }
	}
}
