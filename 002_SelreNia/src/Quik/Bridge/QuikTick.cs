/*
 * A serializable single trade print: symbol id, time, price, size, side and open interest. The
 * bridge forwards it only for symbols registered for ticks, and the data store appends it to that
 * symbol's encoded history. Side and open interest are plain ints with no validation here.
 */
using System;
using System.Runtime.Serialization;

namespace Quik.Bridge
{
    [DataContract(Name = "QuikTick", Namespace = "http://schemas.datacontract.org/2004/07/SelreNia.Quik")]
    internal sealed class QuikTick
    {
        /// <summary>
        /// These are the two side values defined; the Side property accepts any int.
        /// </summary>
        public const int BuySide = 0;
        public const int SellSide = 1;

        private string symbolId;

        private DateTime time;

        private double price;

        private int size;

        private int side;

        private int openInterest;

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

        [DataMember(Name = "Time")]
        public DateTime Time
        {
            get
            {
                return this.time;
            }
            set
            {
                this.time = value;
            }
        }

        [DataMember(Name = "Price")]
        public double Price
        {
            get
            {
                return this.price;
            }
            set
            {
                this.price = value;
            }
        }

        [DataMember(Name = "Size")]
        public int Size
        {
            get
            {
                return this.size;
            }
            set
            {
                this.size = value;
            }
        }

        [DataMember(Name = "Side")]
        public int Side
        {
            get
            {
                return this.side;
            }
            set
            {
                this.side = value;
            }
        }

        /// <summary>
        /// The wire name is "OpenInt", not the property name, so a rename must leave this string
        /// unchanged.
        /// </summary>
        [DataMember(Name = "OpenInt")]
        public int OpenInterest
        {
            get
            {
                return this.openInterest;
            }
            set
            {
                this.openInterest = value;
            }
        }
    }
}
