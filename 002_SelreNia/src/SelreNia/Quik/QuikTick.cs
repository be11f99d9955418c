using System;
using System.Runtime.Serialization;

namespace SelreNia.Quik
{
    /// <summary>
    /// Represent incoming tick from Quik terminal
    /// </summary>
    [DataContract(Name = "QuikTick", Namespace = "http://schemas.datacontract.org/2004/07/SelreNia.Quik")]
    internal sealed class QuikTick
    {
        /// <summary>
        /// Values expected in Side; no other values are checked here.
        /// </summary>
        public const int SideBid = 0;
        public const int SideAsk = 1;

        /// <summary>
        /// SymbolId selects the tick history and the tick subscription, so ticks with an unknown or
        /// unregistered symbol are dropped.
        /// </summary>
        private string symbolId;
        private DateTime time;
        private double price;
        private int size;
        private int side;
        private int openInterest;

        /// <summary>
        /// Symbol id
        /// </summary>
        [DataMember(Name = "SymbolID")]
        public string SymbolId
        {
            get { return symbolId; }
            set { symbolId = value; }
        }

        /// <summary>
        /// Time of tick arrived
        /// </summary>
        [DataMember(Name = "Time")]
        public DateTime Time
        {
            get { return time; }
            set { time = value; }
        }

        /// <summary>
        /// Tick price
        /// </summary>
        [DataMember(Name = "Price")]
        public double Price
        {
            get { return price; }
            set { price = value; }
        }

        /// <summary>
        /// Tick volume
        /// </summary>
        [DataMember(Name = "Size")]
        public int Size
        {
            get { return size; }
            set { size = value; }
        }

        /// <summary>
        /// Tick direction: 0 => BID, 1 => OFFER
        /// </summary>
        [DataMember(Name = "Side")]
        public int Side
        {
            get { return side; }
            set { side = value; }
        }

        /// <summary>
        /// Open interest
        /// </summary>
        [DataMember(Name = "OpenInt")]
        public int OpenInterest
        {
            get { return openInterest; }
            set { openInterest = value; }
        }
    }
}
