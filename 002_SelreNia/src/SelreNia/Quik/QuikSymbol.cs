using System.Runtime.Serialization;

namespace SelreNia.Quik
{
    /// <summary>
    /// Представляет информацию об инструменте (акция, облигация и т.д.) для терминала
    /// </summary>
    [DataContract(Name = "QuikSymbol", Namespace = "http://schemas.datacontract.org/2004/07/SelreNia.Quik")]
    internal class QuikSymbol
    {
        private string symbolId;
        private string code;
        private string classCode;
        private double priceStep;

        /// <summary>
        /// Символ инструмента
        /// </summary>
        [DataMember(Name = "SymbolID")]
        public string SymbolId
        {
            get { return symbolId; }
            set { symbolId = value; }
        }

        /// <summary>
        /// Код бумаги
        /// </summary>
        [DataMember(Name = "Code")]
        public string Code
        {
            get { return code; }
            set { code = value; }
        }

        /// <summary>
        /// Класс бумаги
        /// </summary>
        [DataMember(Name = "Class")]
        public string ClassCode
        {
            get { return classCode; }
            set { classCode = value; }
        }
        /// <summary>
        /// Шаг цены
        /// </summary>
        [DataMember(Name = "PriceStep")]
        public double PriceStep
        {
            get { return priceStep; }
            set { priceStep = value; }
        }
    }
}
