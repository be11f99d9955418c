/*
 * Collects key-value pairs in a set under a lock. TakeAll hands out everything collected so far
 * and empties the buffer, so each stored record is returned once.
 */
using System.Collections.Generic;
using System.Linq;

namespace SelreNia.Quik
{
    internal class RecordBuffer
    {
        #region Private fields
        private readonly object syncRoot = new object();

        /// <summary>
        /// Whether two records count as one depends on how KeyValueRecord defines equality.
        /// </summary>
        private readonly HashSet<KeyValueRecord> records = new HashSet<KeyValueRecord>();
        #endregion

        #region Constructor
        public RecordBuffer()
        {
        }
        #endregion

        #region Public methods
        public void Add(string key, string value)
        {
            // A pair whose key or value is null or empty is dropped without notice.
            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(value))
            {
                return;
            }
            lock (syncRoot)
            {
                var record = new KeyValueRecord(key, value);
                records.Add(record);
            }
        }

        public KeyValueRecord[] TakeAll()
        {
            lock (syncRoot)
            {
                // The snapshot and the clear happen under the same lock that Add uses, so a
                // concurrent Add lands either in this result or in the next one.
                var result = records.ToArray();
                records.Clear();

                return result;
            }
        }
        #endregion
    }
}
