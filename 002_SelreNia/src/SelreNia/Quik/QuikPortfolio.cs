/*
 * Data contract for one portfolio's balance, margin and related figures. It is serialized under
 * fixed member names and a fixed namespace, so the wire format stays the same even if the C#
 * members are renamed. Each property just wraps its backing field with no checks.
 */
using System.Runtime.Serialization;

namespace SelreNia.Quik
{
	[DataContract(Name = "QuikPortfolio", Namespace = "http://schemas.datacontract.org/2004/07/SelreNia.Quik")]
	internal sealed class QuikPortfolio
	{
		private string _portfolioId;

		[DataMember(Name = "PortfolioID")]
		public string PortfolioID
		{
			get => _portfolioId;
			set => _portfolioId = value;
		}

		private string _name;

		[DataMember(Name = "Name")]
		public string Name
		{
			get => _name;
			set => _name = value;
		}

		private string _currency;

		[DataMember(Name = "Currency")]
		public string Currency
		{
			get => _currency;
			set => _currency = value;
		}

		private double _balance;

		[DataMember(Name = "Balance")]
		public double Balance
		{
			get => _balance;
			set => _balance = value;
		}

		private double _usedMargin;

		[DataMember(Name = "UsedMargin")]
		public double UsedMargin
		{
			get => _usedMargin;
			set => _usedMargin = value;
		}

		private double _freeMargin;

		[DataMember(Name = "FreeMargin")]
		public double FreeMargin
		{
			get => _freeMargin;
			set => _freeMargin = value;
		}

		/// <summary>
		/// Nullable, unlike Balance and the margins. A null value is serialized as an element
		/// marked nil, while the non-nullable doubles fall back to 0 when never set.
		/// </summary>
		private double? _unrealizedPnl;

		[DataMember(Name = "UnrealizedPnl")]
		public double? UnrealizedPnl
		{
			get => _unrealizedPnl;
			set => _unrealizedPnl = value;
		}

		/// <summary>
		/// Register, Leverage and Comission are optional in the same way, so a null one stays
		/// distinct from an explicit zero.
		/// </summary>
		private int? _register;

		[DataMember(Name = "Register")]
		public int? Register
		{
			get => _register;
			set => _register = value;
		}

		private int? _leverage;

		[DataMember(Name = "Leverage")]
		public int? Leverage
		{
			get => _leverage;
			set => _leverage = value;
		}

		private double? _comission;

		[DataMember(Name = "Comission")]
		public double? Comission
		{
			get => _comission;
			set => _comission = value;
		}

		private string _clientCode;

		[DataMember(Name = "ClientCode")]
		public string ClientCode
		{
			get => _clientCode;
			set => _clientCode = value;
		}		
	}
}
