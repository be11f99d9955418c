/*
 * Encodes trades into an in-memory binary stream, storing each trade as differences from the
 * previous one. The constructor writes a header of the integer 2 and the tick size. Each TryWrite
 * writes a flag byte marking which fields changed, then only those fields, and updates the
 * last-value fields for the next comparison. ToArray returns the bytes. A non-positive tick size
 * creates no writer, so TryWrite returns false and ToArray returns null.
 */
using System;
using System.IO;

namespace Quik.Models
{
	internal sealed class TradeTickWriter
	{
		private readonly double _tickSize;

		private readonly BinaryWriter _writer;

		private long _lastTicks;

		private int _lastPrice;

		private int _lastVolume;

		private int _lastOpenInterest;

		private string _lastSide;

		public TradeTickWriter(double tickSize)
		{
			_tickSize = tickSize;
			if (tickSize <= 0d)
			{
				return;
			}
			_writer = new BinaryWriter(new MemoryStream());
			_writer.Write(2);
			_writer.Write(tickSize);
		}

		/// <summary>
		/// Writes signed 7-bit groups, low bits first, with the high bit set when more bytes
		/// follow. It stops once the remaining value is only sign bits and bit 6 of the chunk
		/// agrees with the sign. For example, 64 becomes 0xC0 then 0x00, and -1 becomes 0x7F.
		/// </summary>
		private void WriteSignedVarInt(long value)
		{
			Stream stream = _writer.BaseStream;
			while (true)
			{
				int chunk = (int)(value & 0x7F);
				value >>= 7;
				bool signBitSet = (chunk & 0x40) != 0;
				bool done = value < 0 ? value == -1 && signBitSet : value == 0 && !signBitSet;
				if (done)
				{
					stream.WriteByte((byte)chunk);
					return;
				}
				stream.WriteByte((byte)(chunk | 0x80));
			}
		}

		public bool TryWrite(MarketTick trade)
		{
			if (_tickSize <= 0d)
			{
				return false;
			}
			TradeFields fields = TradeFields.None;
			long ticks = trade.Time.Ticks;
			// An earlier time is refused before anything is written, so the stream stays
			// consistent.
			if (ticks < _lastTicks)
			{
				return false;
			}
			if (_lastTicks != ticks)
			{
				fields |= TradeFields.Time;
			}
			// The price is expressed in whole ticks; for example, 100.25 with a 0.25 tick gives
			// 401.
			int price = (int)Math.Round(trade.Price / _tickSize);
			if (_lastPrice != price)
			{
				fields |= TradeFields.Price;
			}
			if (_lastVolume != trade.Size)
			{
				fields |= TradeFields.Volume;
			}
			if (_lastOpenInterest != trade.OpenInterest)
			{
				fields |= TradeFields.Number;
			}
			string side = trade.Side == 0 ? "B" : "S";
			if (_lastSide != side)
			{
				fields |= TradeFields.Side;
			}
			_writer.Write((byte)fields);
			if ((fields & TradeFields.Time) != 0)
			{
				WriteSignedVarInt(ticks - _lastTicks);
				_lastTicks = ticks;
			}
			if ((fields & TradeFields.Price) != 0)
			{
				WriteSignedVarInt(price - _lastPrice);
				_lastPrice = price;
			}
			if ((fields & TradeFields.Volume) != 0)
			{
				// Volume is stored as a full value, not as a difference.
				WriteSignedVarInt(trade.Size);
				_lastVolume = trade.Size;
			}
			if ((fields & TradeFields.Number) != 0)
			{
				WriteSignedVarInt(trade.OpenInterest - _lastOpenInterest);
				_lastOpenInterest = trade.OpenInterest;
			}
			if ((fields & TradeFields.Side) != 0)
			{
				// BinaryWriter writes a length prefix before the string.
				_writer.Write(side);
				_lastSide = side;
			}
			return true;
		}

		public byte[] ToArray()
		{
			if (!(_tickSize > 0d))
			{
				return null;
			}
			return (_writer.BaseStream as MemoryStream)?.ToArray();
		}

		[Flags]
		internal enum TradeFields
		{
			None = 0,
			Time = 1,
			Price = 2,
			Volume = 4,
			Reserved1 = 8,
			Reserved2 = 16,
			Number = 32,
			Reserved3 = 64,
			Side = 128
		}
	}
}
