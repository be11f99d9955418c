/*
 * Packs a sequence of market ticks into an in-memory binary stream, storing each tick as changes
 * against the one before. The constructor writes a header of the int 2 and the tick size.
 * AppendTick writes a flags byte naming the changed fields, then their values in a fixed order,
 * and GetBytes copies out everything written so far. Last-seen values persist between calls, so
 * ticks must arrive in non-decreasing time. A tick size of zero or less disables the encoder.
 */
using System;
using System.IO;

namespace Quik.Models
{
    internal sealed class TickEncoder
    {
        [Flags]
        internal enum ChangeFlags
        {
            None = 0 << 0x0,
            TimeChanged = 1 << 0x0,
            PriceChanged = 1 << 0x1,
            QuantityChanged = 1 << 0x2,
            Reserved8 = 1 << 0x3,
            Reserved16 = 1 << 0x4,
            SpreadChanged = 1 << 0x5,
            Reserved64 = 1 << 0x6,
            SideChanged = 1 << 0x7,
        }

        private long _lastTicks;

        private int _lastPrice;

        private int _lastQuantity;

        private int _lastOpenInterest;

        private string _lastSide;

        private readonly double _tickSize;

        private readonly BinaryWriter _writer;

        public TickEncoder(double tickSize)
        {
            _tickSize = tickSize;
            if (tickSize <= 0)
                return;

            _writer = new BinaryWriter(new MemoryStream());
            _writer.Write(2);
            _writer.Write(tickSize);
        }

        /// <summary>
        /// Uses 7 bits per byte, lowest bits first, with the high bit meaning more bytes follow. It
        /// stops once the remaining value is only sign bits and bit 6 of the last group matches the
        /// sign. For example, 63 gives 0x3F, 64 gives 0xC0 0x00, and -1 gives 0x7F.
        /// </summary>
        private void WriteVarLong(long value)
        {
            if (value >= 0)
            {
                while (true)
                {
                    var n = (int)(127 & value);
                    value >>= 7;

                    if (value == 0 && (n & 0x40) == 0)
                    {
                        _writer.BaseStream.WriteByte((byte)n);
                        return;
                    }

                    _writer.BaseStream.WriteByte((byte)(n | 0x80));
                }
            }

            while (true)
            {
                var n = (int)(127 & value);
                value >>= 7;

                if (value == -1 && (n & 0x40) != 0)
                {
                    _writer.BaseStream.WriteByte((byte)n);
                    return;
                }

                _writer.BaseStream.WriteByte((byte)(n | 0x80));
            }
        }

        public bool AppendTick(MarketTick tick)
        {
            if (_tickSize <= 0)
                return false;

            var flags = ChangeFlags.None;

            var ticks = tick.Time.Ticks;
            // An older tick is rejected before anything is written, so the stream stays
            // consistent; an equal time is accepted.
            if (ticks < _lastTicks)
                return false;

            if (_lastTicks != ticks)
                flags |= ChangeFlags.TimeChanged;

            // The price is stored in whole tick units: 101.25 with a tick size of 0.25 gives 405.
            // Math.Round rounds midpoints to even.
            var price = (int)Math.Round(tick.Price / _tickSize);
            if (_lastPrice != price)
                flags |= ChangeFlags.PriceChanged;

            if (_lastQuantity != tick.Size)
                flags |= ChangeFlags.QuantityChanged;

			if (_lastOpenInterest != tick.OpenInterest)
                flags |= ChangeFlags.SpreadChanged;

	        // Any side other than SideBuy is stored as "S". The first tick always sets
	        // SideChanged, because the last side starts as null.
	        var side = tick.Side == MarketTick.SideBuy ? "B" : "S";
			if (_lastSide != side)
			    flags |= ChangeFlags.SideChanged;

			// A tick identical to the previous one still costs this single zero byte. On the first
			// tick the previous values are zero, so the time delta is the full tick count.
			_writer.Write((byte)flags);
            if ((flags & ChangeFlags.TimeChanged) != 0)
            {
                WriteVarLong(ticks - _lastTicks);
                _lastTicks = ticks;
            }

            if ((flags & ChangeFlags.PriceChanged) != 0)
            {
                WriteVarLong(price - _lastPrice);
                _lastPrice = price;
            }

            if ((flags & ChangeFlags.QuantityChanged) != 0)
            {
                // Quantity is written as an absolute value, unlike time, price and open interest, which
                // are deltas.
                WriteVarLong(tick.Size);
                _lastQuantity = tick.Size;
            }

            if ((flags & ChangeFlags.SpreadChanged) != 0)
            {
                WriteVarLong(tick.OpenInterest - _lastOpenInterest);
                _lastOpenInterest = tick.OpenInterest;
            }

            if ((flags & ChangeFlags.SideChanged) != 0)
            {
                // BinaryWriter prefixes the string with its length, so "B" takes two bytes.
                _writer.Write(side);
                _lastSide = side;
            }

			return true;
        }

        public byte[] GetBytes()
        {
			if (!(_tickSize > 0))
				return null;

			// ToArray copies the whole stream, header included, so it can be called again after
			// more appends.
			return (_writer.BaseStream as MemoryStream)?.ToArray();
        }
    }
}
