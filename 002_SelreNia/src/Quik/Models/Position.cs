/*
 * Holds one position as a data contract record and revalues it. Revalue and RevalueManual first
 * pick a current price and store it in a private property that is not serialized, and then
 * recompute UnrealizedPnl from it. Revalue picks the plain or the futures formula by FutPosition,
 * while RevalueManual always uses the futures formula with step values given by the caller. Both
 * paths read Quantity and AvgPrice, so those must be set before revaluing.
 */
using System;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace Quik.Models
{
  [DataContract(Name = "QuikPosition", Namespace = "http://schemas.datacontract.org/2004/07/SelreNia.Quik")]
  internal sealed class Position
  {
    private string positionId;
    private string account;
    private string symbol;
    private int quantity;
    private double avgPrice;
    private System.Nullable<double> unrealizedPnl;
    private System.Nullable<int> register;
    private bool futPosition;
    private string clientCode;
    private double currentPrice;

    [System.Runtime.Serialization.DataMemberAttribute(Name="PositionID")]
    public string PositionId {
      get {
        return positionId;
      }
      set {
        positionId = value;
      }
    }

    [System.Runtime.Serialization.DataMemberAttribute(Name="Account")]
    public string Account {
      get {
        return account;
      }
      set {
        account = value;
      }
    }

    [System.Runtime.Serialization.DataMemberAttribute(Name="Symbol")]
    public string Symbol {
      get {
        return symbol;
      }
      set {
        symbol = value;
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

    [System.Runtime.Serialization.DataMemberAttribute(Name="AvgPrice")]
    public double AvgPrice {
      get {
        return avgPrice;
      }
      set {
        avgPrice = value;
      }
    }

    [System.Runtime.Serialization.DataMemberAttribute(Name="UnrealizedPnl")]
    public System.Nullable<double> UnrealizedPnl {
      get {
        return unrealizedPnl;
      }
      set {
        unrealizedPnl = value;
      }
    }

    [System.Runtime.Serialization.DataMemberAttribute(Name="Register")]
    public System.Nullable<int> Register {
      get {
        return register;
      }
      set {
        register = value;
      }
    }

    [System.Runtime.Serialization.DataMemberAttribute(Name="FutPosition")]
    public bool FutPosition {
      get {
        return futPosition;
      }
      set {
        futPosition = value;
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

    /// <summary>
    /// Not marked DataMember, so the chosen price is not serialized and is not restored after a
    /// round trip until the next revalue.
    /// </summary>
    private double CurrentPrice {
      get {
        return currentPrice;
      }
      set {
        currentPrice = value;
      }
    }

    /// <summary>
    /// Takes the step size and step cost from the quote's auxiliary values, AuxiliaryValue2 as the
    /// step and AuxiliaryValue1 as its cost. A null quote throws NullReferenceException.
    /// </summary>
    internal void Revalue(SecurityInfo quote) {
      CurrentPrice = SelectPrice(quote.BidPrice, quote.AskPrice, quote.LastPrice);
      if (FutPosition) {
        UnrealizedPnl = CalcFuturesPnl(quote.AuxiliaryValue2, quote.AuxiliaryValue1);
        return;
      }
      UnrealizedPnl = CalcPnl();
    }

    /// <summary>
    /// Applies the futures formula whatever FutPosition holds, so the caller is responsible for
    /// passing a positive priceStep.
    /// </summary>
    internal void RevalueManual(double bid, double ask, double last, double priceStep, double stepCost) {
      CurrentPrice = SelectPrice(bid, ask, last);
      UnrealizedPnl = CalcFuturesPnl(priceStep, stepCost);
    }

    /// <summary>
    /// Returns null when AvgPrice is zero or negative, so an unknown entry price gives no PnL. For
    /// example, CurrentPrice 100, AvgPrice 90 and Quantity 5 give (100 - 90) * 5 = 50, and Quantity
    /// -5 gives -50.
    /// </summary>
    private System.Nullable<double> CalcPnl() {
      if (AvgPrice <= 0) {
        return null;
      }
      return (CurrentPrice - AvgPrice) * Quantity;
    }

    /// <summary>
    /// Turns the price move into steps and then into money. For example, CurrentPrice 100, AvgPrice
    /// 90, priceStep 0.5, stepCost 2 and Quantity 5 give 10 / 0.5 = 20 steps, 20 * 2 = 40 per unit
    /// and 40 * 5 = 200. A zero or negative step returns null, which also avoids dividing by zero.
    /// </summary>
    private System.Nullable<double> CalcFuturesPnl(double priceStep, double stepCost) {
      if (AvgPrice <= 0 || priceStep <= 0) {
        return null;
      }
      return (CurrentPrice - AvgPrice) / priceStep * stepCost * Quantity;
    }

    /// <summary>
    /// Falls back to last only when bid and ask are both exactly 0. Otherwise a long position
    /// (Quantity above 0) is priced at bid and a short or flat one at ask: with bid 100 and ask
    /// 101, Quantity 5 gives 100 and Quantity -5 gives 101. If only one of bid and ask is 0, that 0
    /// can still be chosen.
    /// </summary>
    private double SelectPrice(double bid, double ask, double last) {
      if ((bid == 0 && ask == 0)) {
        return last;
      }
      if (Quantity <= 0) {
        return ask;
      }
      return bid;
    }
  }
}
