/*
 * Holds one portfolio's balance and margin figures as a data contract record. Each value sits
 * behind a plain get/set property whose DataMember name sets its serialized element. Nothing here
 * computes FreeMargin from Balance and UsedMargin, so all three are stored exactly as given.
 */
using System;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace Quik.Models
{
  /// <summary>
  /// The contract name and namespace identify this type when serialized, so renaming the class does
  /// not change the contract.
  /// </summary>
  [DataContract(Name = "QuikPortfolio", Namespace = "http://schemas.datacontract.org/2004/07/SelreNia.Quik")]
  internal sealed class Portfolio
  {
    private string portfolioId;
    private string name;
    private string currency;
    /// <summary>
    /// Balance, UsedMargin and FreeMargin are plain doubles, so an unset figure reads as 0 rather
    /// than null.
    /// </summary>
    private double balance;
    private double usedMargin;
    private double freeMargin;
    /// <summary>
    /// The nullable fields let a missing figure stay null instead of 0. Null values are still
    /// written, as nil elements, because EmitDefaultValue keeps its default.
    /// </summary>
    private System.Nullable<double> unrealizedPnl;
    private System.Nullable<int> register;
    private System.Nullable<int> leverage;
    private System.Nullable<double> commission;
    private string clientCode;

    [System.Runtime.Serialization.DataMemberAttribute(Name="PortfolioID")]
    public string PortfolioId {
      get {
        return portfolioId;
      }
      set {
        portfolioId = value;
      }
    }

    [System.Runtime.Serialization.DataMemberAttribute(Name="Name")]
    public string Name {
      get {
        return name;
      }
      set {
        name = value;
      }
    }

    [System.Runtime.Serialization.DataMemberAttribute(Name="Currency")]
    public string Currency {
      get {
        return currency;
      }
      set {
        currency = value;
      }
    }

    [System.Runtime.Serialization.DataMemberAttribute(Name="Balance")]
    public double Balance {
      get {
        return balance;
      }
      set {
        balance = value;
      }
    }

    [System.Runtime.Serialization.DataMemberAttribute(Name="UsedMargin")]
    public double UsedMargin {
      get {
        return usedMargin;
      }
      set {
        usedMargin = value;
      }
    }

    [System.Runtime.Serialization.DataMemberAttribute(Name="FreeMargin")]
    public double FreeMargin {
      get {
        return freeMargin;
      }
      set {
        freeMargin = value;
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

    [System.Runtime.Serialization.DataMemberAttribute(Name="Leverage")]
    public System.Nullable<int> Leverage {
      get {
        return leverage;
      }
      set {
        leverage = value;
      }
    }

    /// <summary>
    /// The serialized name is spelled Comission while the property is Commission. Peers match on
    /// the serialized name, so it must not be changed on its own.
    /// </summary>
    [System.Runtime.Serialization.DataMemberAttribute(Name="Comission")]
    public System.Nullable<double> Commission {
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
  }
}
