/*
 * Appends timestamped lines to a per-run log file under the user's application-data folder. The
 * static constructor prunes old logs, opens the file and only then enables logging. Write does
 * nothing if any step of that setup failed, and otherwise serialises writers with a lock and
 * flushes each line to disk.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using Mt5Bridge;

namespace Mt5Bridge
{
    internal static class Logger
	{
		private static readonly FileStream stream; 
		private static readonly object sync;
		private static readonly bool enabled;

		static Logger()
		{
			sync = new object();

		    try
		    {
                // The folder is created if missing, so the first run on a machine still gets a
                // log.
                var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SelreNia", "4.1", "Data", "LogsMt5");

                if (!Directory.Exists(folder))
                    Directory.CreateDirectory(folder);

                try
                {
                    foreach (var file in Directory.GetFiles(folder))
                    {
                        try
                        {
                            // A file is deleted only if its name parses in exactly this pattern
                            // and is older than five days. Other names throw in ParseExact and are
                            // left in place.
                            if (DateTime.ParseExact(Path.GetFileNameWithoutExtension(file), "dd-MM-yyyy_HHmmss", CultureInfo.InvariantCulture) < DateTime.Now.AddDays(-5))
                                File.Delete(file);
                        }
                        catch (Exception)
                        {
                            SwallowError();
                        }
                    }
                }
                catch (Exception)
                {
                    SwallowError();
                }

                // The run's start time names the file in the same pattern the pruning loop parses.
                var fileName = DateTime.Now.ToString("dd-MM-yyyy_HHmmss") + ".log";

                // Opened for append with FileShare.Read so the log can be read while the bridge
                // runs; the buffer is only 8 bytes.
                stream = new FileStream(Path.Combine(folder, fileName), FileMode.Append, FileAccess.Write, FileShare.Read, 8, FileOptions.None);

                // Reached only after the file opened, so any earlier exception leaves logging
                // disabled for the process lifetime.
                enabled = true;
            }
            catch (Exception)
            {
                SwallowError();
            }
        }

		private static void Write(string message)
		{
			if (!enabled)
				return;

            var bytes = Encoding.UTF8.GetBytes(message + "\r\n");
			
			// The lock keeps lines from concurrent callers from interleaving in the shared stream.
			lock (sync)
			{
				stream.Write(bytes, 0, bytes.Length);
				// Flush(true) pushes each line through to disk, so the log survives an abrupt
				// process exit.
				stream.Flush(true);
			}
		}

		public static void Info(string message)
        {
			Write(DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss.fff") + " INFO: " + message);
        }

		public static void Error(Exception exception)
		{
			Write(DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss.fff") + " ERROR: " + exception);
		}

        /// <summary>
        /// Empty no-op used as the body of catch blocks.
        /// </summary>
        public static void SwallowError()
        {
        }
    }
}
