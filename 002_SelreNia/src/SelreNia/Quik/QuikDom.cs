using System.Collections.Generic;
using System.Runtime.Serialization;

namespace SelreNia.Quik
{
    /// <summary>
    /// Represent DOM (Depth of Market) for symbol
    /// </summary>
    [DataContract(Name = "QuikDom", Namespace = "http://schemas.datacontract.org/2004/07/SelreNia.Quik")]
    internal sealed class QuikDom
    {
        private string symbolId;
        private List<QuikQuote> quotes;

        /// <summary>
        /// Symbol identification (usually, id or code in a terminal)
        /// </summary>
        [DataMember(Name = "SymbolID")]
        public string SymbolId
        {
            get { return symbolId; }
            set { symbolId = value; }
        }

        /// <summary>
        /// Container for elements of order book
        /// </summary>
        [DataMember(Name = "Quotes")]
        public List<QuikQuote> Quotes
        {
            get { return quotes; }
            set { quotes = value; }
        }

        /// <summary>
        /// Quotes starts as an empty list, never null. Deserialization does not run this
        /// constructor, so a received object can have null Quotes if the field is missing.
        /// </summary>
        public QuikDom()
        {
            Quotes = new List<QuikQuote>();
        }
    }
}
