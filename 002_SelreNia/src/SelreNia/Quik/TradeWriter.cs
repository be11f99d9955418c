/*
 * Packs a series of QuikTick trades into an in-memory binary buffer. The constructor writes a
 * header made of the int 2 and the tick size. Each AddTrade then writes a flag byte naming the
 * fields that changed since the last accepted trade, followed by only those fields. A tick size of
 * zero or less disables everything: no writer is made, AddTrade returns false and GetBytes returns
 * null.
 */
using System;
using System.IO;

namespace SelreNia.Quik
{
	internal sealed class TradeWriter
	{
		private long _lastTicks;

		private int _lastPrice;

		private int _lastVolume;

		private int _lastOpenInterest;

		private string _lastSide;

		private readonly double _tickSize;

		private readonly BinaryWriter _writer;

		/// <summary>
		/// Bits of the per-trade flag byte. AddTrade never sets the Reserved bits, and Side at 128
		/// still fits the byte cast.
		/// </summary>
		[Flags]
		internal enum TradeFlags
		{
			None = 0,
			Time = 1,
			Price = 2,
			Volume = 4,
			Reserved8 = 8,
			Reserved16 = 16,
			Value = 32,
			Reserved64 = 64,
			Side = 128,
		}

		/// <summary>
		/// Бинарный формат для записи сделок.
		/// </summary>
		/// <param name="tickSize">Минимальный шаг цены инструмента.</param>
		public TradeWriter(double tickSize)
		{
			_tickSize = tickSize;

			if (tickSize <= 0) return;

			_writer = new BinaryWriter(new MemoryStream());
			_writer.Write(2);
			_writer.Write(tickSize);
		}

		/// <summary>
		/// Signed variable-length encoding: seven bits per byte, with 0x80 marking that more bytes
		/// follow. It stops once the remaining value is pure sign and bit 0x40 of the chunk agrees
		/// with that sign. For 100, chunk 0x64 has bit 0x40 set, so it writes E4 then 00; -3 fits
		/// in the single byte 7D.
		/// </summary>
		private void WriteVarLong(long value)
		{
			if (value >= 0)
			{
				while (true)
				{
					var chunk = (int) (value & 127L);
					value >>= 7;

					if (value == 0 && (chunk & 0x40) == 0)
					{
						_writer.BaseStream.WriteByte((byte) chunk);
						return;
					}

					_writer.BaseStream.WriteByte((byte) (chunk | 0x80));
				}
			}

			while (true)
			{
				var chunk = (int) (value & 127L);
				value >>= 7;

				if (value == -1 && (chunk & 0x40) != 0)
				{
					_writer.BaseStream.WriteByte((byte) chunk);
					return;
				}

				_writer.BaseStream.WriteByte((byte) (chunk | 0x80));
			}
		}

		/// <summary>
		/// Добавить сделку.
		/// </summary>
		/// <param name="trade">Сделка.</param>
		/// <returns>
		///   <c>true</c> Если сделка была добавлена, <c>false</c> Если сделка не добавлена.
		/// </returns>
		public bool AddTrade(QuikTick trade)
		{
			if (_tickSize <= 0) return false;

			TradeWriter.TradeFlags flags = TradeWriter.TradeFlags.None;
			var ticks = trade.Time.Ticks;

			if (ticks < _lastTicks) // сделки с предыдущими датами пропускаем
			{
				return false;
			}

			if (_lastTicks != ticks)
			{
				flags |= TradeWriter.TradeFlags.Time;
			}

			// The price becomes a whole number of ticks and is stored as a delta from the previous
			// tick count. For example, 100.25 with a tick size of 0.05 gives 2005.
			var price = (int) Math.Round(trade.Price/_tickSize);

			if (_lastPrice != price)
			{
				flags |= TradeWriter.TradeFlags.Price;
			}

			if (_lastVolume != trade.Size)
			{
				flags |= TradeWriter.TradeFlags.Volume;
			}

			if (_lastOpenInterest != trade.OpenInterest)
			{
				flags |= TradeWriter.TradeFlags.Value;
			}

			// _lastSide starts null, so the first accepted trade always writes its side string.
			var side = trade.Side == 0 ? "B" : "S";

			if (_lastSide != side)
			{
				flags |= TradeWriter.TradeFlags.Side;
			}

			_writer.Write((byte) flags);

			if ((flags & TradeWriter.TradeFlags.Time) != 0)
			{
				WriteVarLong(ticks - _lastTicks);
				_lastTicks = ticks;
			}

			if ((flags & TradeWriter.TradeFlags.Price) != 0)
			{
				WriteVarLong(price - _lastPrice);
				_lastPrice = price;
			}

			if ((flags & TradeWriter.TradeFlags.Volume) != 0)
			{
				WriteVarLong(trade.Size);
				_lastVolume = trade.Size;
			}

			if ((flags & TradeWriter.TradeFlags.Value) != 0)
			{
				WriteVarLong(trade.OpenInterest - _lastOpenInterest);
				_lastOpenInterest = trade.OpenInterest;
			}

			if ((flags & TradeWriter.TradeFlags.Side) != 0)
			{
				_writer.Write(side);
				_lastSide = side;
			}

			return true;
		}

		/// <summary>
		/// Получить бинарное представление сделок.
		/// </summary>
		/// <returns>Бинарное представление сделок.</returns>
		public byte[] GetBytes()
		{
			if (!(_tickSize > 0))
			{
				return null;
			}

			return (_writer.BaseStream as MemoryStream)?.ToArray();
		}
	}
}
