/*
 * Carries the outcome of one transaction as a data contract record. It is matched to a request by
 * TransId and carries OrderId, which stays 0 unless a caller sets it. Error with Msg and
 * ServerError with ServerMsg are separate flag and text pairs, and nothing here sets one from the
 * other, so both flags must be checked.
 */
using System.Runtime.Serialization;
using System.ServiceModel;

namespace Quik.Models
{
  /// <summary>
  /// The contract name and namespace identify this type when serialized.
  /// </summary>
  [DataContract(Name = "QuikTransReply", Namespace = "http://schemas.datacontract.org/2004/07/SelreNia.Quik")]
  internal sealed class TransReply
  {
    private long transId;
    private long orderId;
    private bool error;
    private string msg;
    private bool serverError;
    private string serverMsg;

    [System.Runtime.Serialization.DataMemberAttribute(Name="TransID")]
    public long TransId {
      get {
        return transId;
      }
      set {
        transId = value;
      }
    }

    [System.Runtime.Serialization.DataMemberAttribute(Name="OrderID")]
    public long OrderId {
      get {
        return orderId;
      }
      set {
        orderId = value;
      }
    }

    [System.Runtime.Serialization.DataMemberAttribute(Name="Error")]
    public bool Error {
      get {
        return error;
      }
      set {
        error = value;
      }
    }

    [System.Runtime.Serialization.DataMemberAttribute(Name="Msg")]
    public string Msg {
      get {
        return msg;
      }
      set {
        msg = value;
      }
    }

    [System.Runtime.Serialization.DataMemberAttribute(Name="ServerError")]
    public bool ServerError {
      get {
        return serverError;
      }
      set {
        serverError = value;
      }
    }

    [System.Runtime.Serialization.DataMemberAttribute(Name="ServerMsg")]
    public string ServerMsg {
      get {
        return serverMsg;
      }
      set {
        serverMsg = value;
      }
    }
  }
}
