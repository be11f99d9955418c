/*
 * A serializable symbol definition. The bridge uses it as the unit of subscription requests, and
 * the data store keys it by SymbolId for lookup and tick encoding.
 */
using System.Runtime.Serialization;

namespace Quik.Bridge
{
    [DataContract(Name = "QuikSymbol", Namespace = "http://schemas.datacontract.org/2004/07/SelreNia.Quik")]
    internal class QuikSymbol
    {
        private string symbolId;

        private string code;

        private string classCode;

        private double priceStep;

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

        [DataMember(Name = "Code")]
        public string Code
        {
            get
            {
                return this.code;
            }
            set
            {
                this.code = value;
            }
        }

        /// <summary>
        /// The wire name is "Class" while the property is ClassCode; the wire string must stay as
        /// is for the other side to match.
        /// </summary>
        [DataMember(Name = "Class")]
        public string ClassCode
        {
            get
            {
                return this.classCode;
            }
            set
            {
                this.classCode = value;
            }
        }

        /// <summary>
        /// AddPriceStep copies this value into the store, and it becomes the step each new
        /// TickEncoder is built with for the symbol.
        /// </summary>
        [DataMember(Name = "PriceStep")]
        public double PriceStep
        {
            get
            {
                return this.priceStep;
            }
            set
            {
                this.priceStep = value;
            }
        }
    }
}
