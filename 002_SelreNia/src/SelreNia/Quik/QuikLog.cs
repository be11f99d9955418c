/*
 * Writes timestamped INFO and ERROR lines to one log file per process start, kept in a LogsQuik
 * folder under the roaming application data path. The static constructor builds the file path and
 * then deletes old logs; Info and Error append to that path under a shared lock.
 */
using System;
using System.Globalization;
using System.IO;

namespace SelreNia.Quik
{
	internal static class QuikLog
	{
		private static readonly object Sync;

		private static readonly string LogFile;

		/// <summary>
		/// Runs once before first use. A file in the folder is deleted when its name, minus the
		/// QuikLog_ prefix, parses with the same stamp pattern used for new files and is over ten
		/// days old. A name that fails ParseExact throws and is skipped.
		/// </summary>
		static QuikLog()
		{
			Sync = new object();
			try
			{
				var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SelreNia", "4.1", "Data", "LogsQuik");

				if (!Directory.Exists(dir))
				{
					Directory.CreateDirectory(dir);
				}

				LogFile = Path.Combine(dir, $"QuikLog_{DateTime.Now:dd-MM-yyyy_HHmmss}.log");

				try
				{
					foreach (var file in Directory.GetFiles(dir))
					{
						try
						{
							var name = Path.GetFileNameWithoutExtension(file);

							if (name == null) continue;

							var date = DateTime.ParseExact(name.Replace("QuikLog_", ""), "dd-MM-yyyy_HHmmss",
								CultureInfo.InvariantCulture);

							if (date < DateTime.Now.AddDays(-10))
							{
								File.Delete(file);
							}
						}
						catch (Exception)
						{
							Ignore();
						}
					}
				}
				catch (Exception)
				{
					Ignore();
				}
			}
			catch (Exception)
			{
				// Any failure here is swallowed; LogFile may then be null and later calls write
				// nothing.
				Ignore();
			}
		}

		public static void Info(string message)
		{
			if (LogFile == null)
				return;
			// Serializes appends from Info and Error so that concurrent lines don't interleave.
			lock (Sync)
			{
				File.AppendAllText(LogFile, $"{DateTime.Now:dd.MM.yyyy HH:mm:ss.fff} INFO: {message}{Environment.NewLine}");
			}
		}

		public static void Error(Exception exception)
		{
			if (LogFile == null)
				return;
			lock (Sync)
			{
				File.AppendAllText(LogFile, $"{DateTime.Now:dd.MM.yyyy HH:mm:ss.fff} ERROR: {exception}{Environment.NewLine}");
			}
		}

		public static void Ignore()
		{
		}
	}
}
