/*
 * Appends timestamped lines to a per-run log file in the application-data folder and, at startup,
 * deletes log files there older than ten days. The static constructor sets the path once, and
 * LogInfo and LogError each append one line under a shared lock. Both do nothing if no path was
 * set.
 */
namespace Quik.Models
{
	using System;
	using System.Globalization;
	using System.IO;

    internal static class Logger
    {
        private static readonly object Sync;
        private static readonly string LogFilePath;

        /// <summary>
        /// Every failure here is ignored, so logging never stops the app from starting. If the
        /// folder step fails, LogFilePath stays null and later log calls write nothing.
        /// </summary>
        static Logger()
		{
            Sync = new object();
            try
			{
                var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SelreNia", "4.1", "Data", "LogsQuik");
                if (!Directory.Exists(folder))
                    Directory.CreateDirectory(folder);
                // The path is set before the cleanup, so a cleanup failure still leaves logging
                // on; the stamp matches the format parsed back below.
                LogFilePath = Path.Combine(folder, $"QuikLog_{DateTime.Now:dd-MM-yyyy_HHmmss}.log");
                try
				{
                    var files = Directory.GetFiles(folder);
                    foreach (var file in files)
					{
						try
						{
							var name = Path.GetFileNameWithoutExtension(file);
							if (name == null)
								continue;
							
							// A name that doesn't parse once the prefix is removed throws and is
							// skipped, so that file stays.
							if (DateTime.ParseExact(name.Replace("QuikLog_", ""), "dd-MM-yyyy_HHmmss", CultureInfo.InvariantCulture) < DateTime.Now.AddDays(-10))
								File.Delete(file);
						}
                        catch (Exception) { SwallowError(); }
                    }
                }
                catch (Exception) { SwallowError(); }
            }
            catch (Exception) { SwallowError(); }
        }

		public static void LogInfo(string message)
		{
			if (LogFilePath == null)
				return;
			// Unlike in the constructor, an I/O failure here reaches the caller.
			lock (Sync)
				File.AppendAllText(LogFilePath, $"{DateTime.Now:dd.MM.yyyy HH:mm:ss.fff} INFO: {message}{Environment.NewLine}");
		}

        public static void LogError(Exception exception)
		{
			if (LogFilePath == null)
				return;
			lock (Sync)
				File.AppendAllText(LogFilePath, $"{DateTime.Now:dd.MM.yyyy HH:mm:ss.fff} ERROR: {exception}{Environment.NewLine}");
		}

		public static void SwallowError()
		{
		}
    }
}
