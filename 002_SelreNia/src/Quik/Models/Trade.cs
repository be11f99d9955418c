/*
 * Holds one executed trade as a data contract record. Each private field sits behind a plain
 * get/set property whose DataMember name sets its serialized element. OrderId links a trade to an
 * order by value only, and nothing here looks that order up or checks that it exists.
 */
using System;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace Quik.Models
{
  /// <summary>
  /// The contract name and namespace identify this type when serialized, so renaming the class
  /// leaves the contract unchanged.
  /// </summary>
  [DataContract(Name = "QuikTrade", Namespace = "http://schemas.datacontract.org/2004/07/SelreNia.Quik")]
  internal sealed class Trade {
    /// <summary>
    /// These are the same side codes as Order's, and the Side setter accepts any int without
    /// checking it.
    /// </summary>
    public const int SideBuy = 0;
    public const int SideSell = 1;
    private long tradeId;

    private long orderId;
    private string accountId;
    private string symbolId;
    /// <summary>
    /// Stays DateTime.MinValue when never assigned and is serialized as that value.
    /// </summary>
    private System.DateTime time;
    private double price;
    private int quantity;
    private int side;
    /// <summary>
    /// Unlike Portfolio's commission, this is a plain double, so an absent value reads as 0, not
    /// null.
    /// </summary>
    private double commission;
    private string clientCode;
    private int uid;
    private bool isHistory;

    [System.Runtime.Serialization.DataMemberAttribute(Name="TradeID")]
    public long TradeId {
      get {
        return tradeId;
      }
      set {
        tradeId = value;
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

    [System.Runtime.Serialization.DataMemberAttribute(Name="AccountID")]
    public string AccountId {
      get {
        return accountId;
      }
      set {
        accountId = value;
      }
    }

    [System.Runtime.Serialization.DataMemberAttribute(Name="SymbolID")]
    public string SymbolId {
      get {
        return symbolId;
      }
      set {
        symbolId = value;
      }
    }

    [System.Runtime.Serialization.DataMemberAttribute(Name="Time")]
    public System.DateTime Time {
      get {
        return time;
      }
      set {
        time = value;
      }
    }

    [System.Runtime.Serialization.DataMemberAttribute(Name="Price")]
    public double Price {
      get {
        return price;
      }
      set {
        price = value;
      }
    }

    [System.Runtime.Serialization.DataMemberAttribute(Name="Quantity")]
    public int Quantity {
      get {
        return quantity;
      }
      set {
        quantity = value;
      }
    }

    [System.Runtime.Serialization.DataMemberAttribute(Name="Side")]
    public int Side {
      get {
        return side;
      }
      set {
        side = value;
      }
    }

    /// <summary>
    /// The serialized name is spelled Comission, matching Portfolio's member. Peers match on that
    /// spelling, so it must not be changed on its own.
    /// </summary>
    [System.Runtime.Serialization.DataMemberAttribute(Name="Comission")]
    public double Commission {
      get {
        return commission;
      }
      set {
        commission = value;
      }
    }

    [System.Runtime.Serialization.DataMemberAttribute(Name="ClientCode")]
    public string ClientCode {
      get {
        return clientCode;
      }
      set {
        clientCode = value;
      }
    }

    [System.Runtime.Serialization.DataMemberAttribute(Name="Uid")]
    public int Uid {
      get {
        return uid;
      }
      set {
        uid = value;
      }
    }

    [System.Runtime.Serialization.DataMemberAttribute(Name="IsHistory")]
    public bool IsHistory {
      get {
        return isHistory;
      }
      set {
        isHistory = value;
      }
    }
  }
}
