namespace SelreNia.Quik
{
	/// <summary>
	/// Pairs a type code with an untyped body; the receiver picks how to cast Body from Type.
	/// </summary>
	internal sealed class TransMessage
	{
		public const int TypeSendTransaction = 1;
		public const int TypeRegisterQuotes = 2;
		public const int TypeRegisterTicks = 3;
		public const int TypeRegisterSecurity = 4;
		public const int TypeRequestData = 5;

		private readonly int _type;

		/// <summary>
		/// Тип сообщения.
		/// </summary>
		public int Type => _type;

		/// <summary>
		/// Body is stored as given, and null is accepted.
		/// </summary>
		private readonly object _body;

		/// <summary>
		/// Тело сообщения.
		/// </summary>
		public object Body => _body;

		/// <summary>
		/// Транзакционное сообщение.
		/// </summary>
		/// <param name="type">Тип сообщения.</param>
		/// <param name="body">Тело сообщения.</param>
		public TransMessage(int type, object body)
		{
			_type = type;
			_body = body;
		}
	}
}
