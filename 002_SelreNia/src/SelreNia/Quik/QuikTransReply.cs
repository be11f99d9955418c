/*
 * Data contract for the answer to one transaction. It carries TransID and OrderID plus two
 * separate flag-and-message pairs: Error with Msg, and ServerError with ServerMsg. Each property
 * plainly wraps its field, so the two flags may be set or clear independently.
 */
using System.Runtime.Serialization;

namespace SelreNia.Quik
{
	[DataContract(Name = "QuikTransReply", Namespace = "http://schemas.datacontract.org/2004/07/SelreNia.Quik")]
	internal sealed class QuikTransReply
	{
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

		private bool _error;

		[DataMember(Name = "Error")]
		public bool Error
		{
			get => _error;
			set => _error = value;
		}

		private string _msg;

		[DataMember(Name = "Msg")]
		public string Msg
		{
			get => _msg;
			set => _msg = value;
		}

		private bool _serverError;
		
		[DataMember(Name = "ServerError")]
		public bool ServerError
		{
			get => _serverError;
			set => _serverError = value;
		}

		private string _serverMsg;

		[DataMember(Name = "ServerMsg")]
		public string ServerMsg
		{
			get => _serverMsg;
			set => _serverMsg = value;
		}
	}
}
