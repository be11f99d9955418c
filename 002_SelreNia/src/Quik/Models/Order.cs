/*
 * Holds one order as a data contract record. Each private field sits behind a plain get/set
 * property, and the DataMember name on that property sets the element name used in serialization,
 * so those names, not the C# names, must stay stable for peers. Type, side and state are stored as
 * raw ints, and the public constants give the values the class names. No setter validates a value
 * or links it to another field, so keeping Quantity, Remaining and State consistent is left to
 * callers.
 */
using System;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace Quik.Models
{
  /// <summary>
  /// The contract name and namespace, not the class name, identify this type when serialized;
  /// changing either breaks peers that expect the current names.
  /// </summary>
  [DataContract(Name = "QuikOrder", Namespace = "http://schemas.datacontract.org/2004/07/SelreNia.Quik")]
  internal sealed class Order
  {
    /// <summary>
    /// Codes for the State property; the setter accepts any int, so a value outside 0 to 4 is
    /// stored unchanged.
    /// </summary>
    public const int StateNone = 0;
    public const int StatePending = 1;
    public const int StateActive = 2;
    public const int StateFilled = 3;
    public const int StateCancelled = 4;
    /// <summary>
    /// Codes for the Type property, stored as plain ints in the same way as the state codes.
    /// </summary>
    public const int TypeMarket = 0;
    public const int TypeLimit = 1;
    public const int TypeStop = 2;
    public const int TypeStopLimit = 3;
    public const int TypeFok = 4;
    /// <summary>
    /// Codes for the Side property; Trade declares the same two values, so the two classes must
    /// change together.
    /// </summary>
    public const int SideBuy = 0;
    public const int SideSell = 1;
    /// <summary>
    /// Backing fields carry no DataMember attribute; only the marked properties below are
    /// serialized.
    /// </summary>
    private long transId;

    private long orderId;
    private string accountId;
    private string symbolId;
    private int type;
    /// <summary>
    /// Stays DateTime.MinValue when never assigned and is serialized as that value.
    /// </summary>
    private System.DateTime time;
    private double price;
    private double stopPrice;
    private double takePrice;
    private int quantity;
    private int displayQty;
    /// <summary>
    /// Not derived from Quantity; the setter stores whatever the caller passes, with no check
    /// against Quantity.
    /// </summary>
    private int remaining;
    private int side;
    private int state;
    private string clientCode;
    private int uid;
    private bool isHistory;
    /// <summary>
    /// Like Time, this stays DateTime.MinValue unless a caller assigns it.
    /// </summary>
    private System.DateTime withdrawTime;

    [System.Runtime.Serialization.DataMemberAttribute(Name="TransID")]
    public long TransId {
      get {
        return transId;
      }
      set {
        transId = value;
      }
    }

    /// <summary>
    /// OrderId is kept apart from TransId and stays 0 until a caller sets it.
    /// </summary>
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

    [System.Runtime.Serialization.DataMemberAttribute(Name="Type")]
    public int Type {
      get {
        return type;
      }
      set {
        type = value;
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

    [System.Runtime.Serialization.DataMemberAttribute(Name="StopPrice")]
    public double StopPrice {
      get {
        return stopPrice;
      }
      set {
        stopPrice = value;
      }
    }

    [System.Runtime.Serialization.DataMemberAttribute(Name="TakePrice")]
    public double TakePrice {
      get {
        return takePrice;
      }
      set {
        takePrice = value;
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

    [System.Runtime.Serialization.DataMemberAttribute(Name="DisplayQty")]
    public int DisplayQty {
      get {
        return displayQty;
      }
      set {
        displayQty = value;
      }
    }

    [System.Runtime.Serialization.DataMemberAttribute(Name="Remaining")]
    public int Remaining {
      get {
        return remaining;
      }
      set {
        remaining = value;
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

    [System.Runtime.Serialization.DataMemberAttribute(Name="State")]
    public int State {
      get {
        return state;
      }
      set {
        state = value;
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

    [System.Runtime.Serialization.DataMemberAttribute(Name="WithdrawTime")]
    public System.DateTime WithdrawTime {
      get {
        return withdrawTime;
      }
      set {
        withdrawTime = value;
      }
    }
  }
}
