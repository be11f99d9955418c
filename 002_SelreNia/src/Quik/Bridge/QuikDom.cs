/*
 * A serializable order-book snapshot for one symbol: its id plus a list of QuoteLevel entries. The
 * bridge forwards it only for symbols registered for quotes.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Quik.Models;

namespace Quik.Bridge
{
    [DataContract(Name = "QuikDom", Namespace = "http://schemas.datacontract.org/2004/07/SelreNia.Quik")]
    internal sealed class QuikDom
    {
        private string symbolId;

        private List<QuoteLevel> quotes;

        [DataMember(Name = "SymbolID")]
        public string SymbolId
        {
            get
            {
                return this.symbolId;
            }
            set
            {
                this.symbolId = value;
            }
        }

        [DataMember(Name = "Quotes")]
        public List<QuoteLevel> Quotes
        {
            get
            {
                return this.quotes;
            }
            set
            {
                this.quotes = value;
            }
        }

        /// <summary>
        /// DataContractSerializer skips constructors when deserializing, so this empty list exists
        /// only for instances built in code. A received instance without Quotes keeps null.
        /// </summary>
        public QuikDom()
        {
            this.Quotes = new List<QuoteLevel>();
        }
    }
}
