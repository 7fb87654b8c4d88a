/*
 * Stores alarm files in SQLite through sqlite-net connections. Each method opens its own
 * connection and disposes it before returning. The list read returns only rows whose AccountId
 * matches the current user. A single-row read returns null when the lookup throws, for example
 * when no row has that id.
 */
using System.Collections.Generic;
using System.Linq;
using Firestation.Shared.Interfaces;
using Firestation.Shared.Models;

namespace Firestation.Shared.Implementations
{
    public class AlarmFilesStore : BaseStore, IAlarmFilesStore
    {
        private readonly Identity _identity;

        public AlarmFilesStore(SQLiteHelper sqLite, Identity identity) : base(sqLite)
        {
            _identity = identity;
        }

        public void Delete(long id)
        {
            using (var conn = dbHelper.GetDB())
            {
                conn.Delete<AlarmFile>(id);
            }
        }

        /// <summary>
        /// The list is built with ToList before the using block ends, so the connection is disposed
        /// only after the rows are read.
        /// </summary>
        public IEnumerable<AlarmFile> Get()
        {
            using (var conn = dbHelper.GetDB())
            {
                var userId = _identity.GetUserId();
                return conn.Table<AlarmFile>().Where(a => a.AccountId == userId).ToList();
            }
        }

        public AlarmFile Get(long id)
        {
            using (var conn = dbHelper.GetDB())
            {
                try { return conn.Get<AlarmFile>(id); }
                catch { return null; }
            }
        }

        /// <summary>
        /// Returns the new row's id after an insert and the existing id after an update.
        /// </summary>
        public long Set(AlarmFile file)
        {
            using (var conn = dbHelper.GetDB())
            {
                // An Id of zero or below marks an unsaved file. sqlite-net fills the
                // auto-increment Id on the object after an insert, which is what gets returned.
                if (file.Id <= 0)
                    return conn.Insert(file) == 1 ? file.Id : 0;

                conn.Update(file);
                return file.Id;
            }
        }
    }
}
