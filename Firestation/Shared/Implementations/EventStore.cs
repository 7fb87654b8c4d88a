/*
 * Persists events in the events table, one row per saved event. Event data and metadata are stored
 * as JSON text, and two 0/1 flags record local and server sync. Save writes rows, the Get and
 * unsync queries read them back through Cursor2Event, and the Mark methods set a flag once syncing
 * is done. Cursor2Event rebuilds typed event data by finding an IEvent type in this assembly whose
 * name equals the stored event_type.
 */
using Android.Content;
using Android.Database;
using Firestation.Shared.Interfaces;
using Newtonsoft.Json;
using LorneVex.Core.Mobile.Interfaces;
using LorneVex.Core.Mobile.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Firestation.Shared.Implementations
{
    public class EventStore : BaseStore, IEventStore
    {
        // Columns: id,event_id,event_type,timestamp,entity_id,entity_type,data,metadata,is_sync_localy,is_sync_on_server,account_id
        private static readonly string[] COLUMNS = new string[]
        {
            "id",
            "event_id",
            "event_type",
            "timestamp",
            "entity_id",
            "entity_type",
            "data",
            "metadata",
            "is_sync_localy",
            "is_sync_on_server",
            "account_id"
        };

        private const string TAG = "EVENTS DS";

        private readonly Identity _identity;
        private readonly LorneVex.Core.Mobile.Interfaces.IAnalytics _analytics;

        public EventStore(SQLiteHelper sql, Identity identity, LorneVex.Core.Mobile.Interfaces.IAnalytics analytics) : base(sql)
        {
            _identity = identity;
            _analytics = analytics;
        }

        public void Save(EventDbModel @event)
        {
            var values = new ContentValues();
            values.Put("account_id", _identity.GetUserId());
            values.Put("event_id", @event.EventId);
            values.Put("event_type", @event.EventType);
            values.Put("timestamp", @event.Timestamp);
            values.Put("entity_id", @event.EntityId);
            values.Put("entity_type", @event.EntityType);
            values.Put("data", JsonConvert.SerializeObject(@event.Data));
            values.Put("metadata", JsonConvert.SerializeObject(@event.Metadata));
            values.Put("is_sync_localy", @event.IsSyncLocaly ? 1 : 0);
            values.Put("is_sync_on_server", @event.IsSyncOnServer ? 1 : 0);

            var db = dbHelper.WritableDatabase;
            db.InsertOrThrow("events", null, values);
        }

        /// <summary>
        /// When several rows share the event id, the oldest one is returned. It returns null when
        /// there is none, and the finally block closes the cursor on every path.
        /// </summary>
        public EventDbModel Get(string eventId)
        {
            var db = dbHelper.WritableDatabase;
            var cursor = db.Query("events", COLUMNS, "event_id = ?",
                                        new[] { eventId }, null, null, "timestamp asc");
            try
            {
                cursor.MoveToFirst();

                return cursor.IsAfterLast ? null : Cursor2Event(cursor);
            }
            finally
            {
                cursor.Close();
            }
        }

        /// <summary>
        /// Covers every account, and the query does not set an order.
        /// </summary>
        public IEnumerable<EventDbModel> GetServerUnsync()
        {
            return GetByFilter("is_sync_on_server = 0");
        }

        /// <summary>
        /// Returned oldest first, so rows come back in the order they were recorded.
        /// </summary>
        public IEnumerable<EventDbModel> GetLocalUnsync()
        {
            return GetByFilter("is_sync_localy = 0", "timestamp ASC");
        }

        /// <summary>
        /// The filter text is used as the selection with no arguments. A query that matches nothing
        /// gives an empty list, not null.
        /// </summary>
        private IEnumerable<EventDbModel> GetByFilter(string filter, string orderBy = null)
        {
            var events = new List<EventDbModel>();

            var db = dbHelper.ReadableDatabase;
            var cursor = db.Query("events", COLUMNS, filter, null, null, null, orderBy);
            try
            {
                cursor.MoveToFirst();

                while (!cursor.IsAfterLast)
                {
                    var @event = Cursor2Event(cursor);

                    events.Add(@event);
                    cursor.MoveToNext();
                }
            }
            finally
            {
                cursor.Close();
            }

            return events;
        }

        /// <summary>
        /// Updates every row carrying that event id, and Cursor2Event reads the flag back through
        /// its == 1 check.
        /// </summary>
        public void MarkAsServerSync(string eventId)
        {
            var values = new ContentValues();
            values.Put("is_sync_on_server", true);
            var db = dbHelper.WritableDatabase;
            db.Update("events", values, "event_id = ?", new[] { eventId });
        }

        /// <summary>
        /// Unlike MarkAsServerSync, this matches the numeric row id, passed as a string argument.
        /// </summary>
        public void MarkAsLocalSync(long id)
        {
            var values = new ContentValues();
            values.Put("is_sync_localy", true);
            var db = dbHelper.WritableDatabase;
            db.Update("events", values, "id = ?", new[] { id.ToString() });
        }


        /// <summary>
        /// Returns the newest row for the current user whose is_sync_on_server is 0, limited to one
        /// row, or null when there is none.
        /// </summary>
        public EventDbModel GetLastSyncedEvent()
        {
            var cursor = dbHelper.ReadableDatabase.Query("events", COLUMNS,
                "is_sync_on_server = 0 AND account_id = ?",
                new[] { _identity.GetUserId().ToString() },
                null, null,
                "timestamp DESC", "1");
            try
            {
                cursor.MoveToFirst();

                return cursor.IsAfterLast ? null : Cursor2Event(cursor);
            }
            finally
            {
                cursor.Close();
            }
        }

        /// <summary>
        /// The match on the simple type name is exact and case-sensitive. An empty name, or a name
        /// with no matching IEvent type, gives typeof(object), so the data then stays an untyped
        /// JSON object.
        /// </summary>
        public Type GetEventType(string strType)
        {
            var result = typeof(object);

            if (!string.IsNullOrEmpty(strType))
            {
                var eType = typeof(IEvent);
                result = typeof(EventStore).Assembly.GetTypes()
                    .Where(t => eType.IsAssignableFrom(t) && strType.Equals(t.Name))
                    .FirstOrDefault() ?? typeof(object);
            }
            return result;
        }

        private EventDbModel Cursor2Event(ICursor cursor)
        {
            var dataRaw = cursor.GetString(6);
            string strType = cursor.GetString(2);

            // The first pass parses the stored text into a token, and ToString turns it back into
            // JSON text. A stored JSON string value comes back as its inner text, which the second
            // pass then reads into the resolved type.
            var data = JsonConvert.DeserializeObject(JsonConvert.DeserializeObject(dataRaw).ToString(), 
                GetEventType(strType));

            // The indices follow the COLUMNS order, so adding or moving a column there shifts
            // every GetX call below.
            return new EventDbModel
            {
                Id = cursor.GetLong(0),
                EventId = cursor.GetString(1),
                EventType = strType,
                Timestamp = cursor.GetLong(3),
                EntityId = cursor.GetString(4),
                EntityType = cursor.GetString(5),
                Data = data,
                Metadata = JsonConvert.DeserializeObject<Metadata>(cursor.GetString(7)),
                IsSyncLocaly = cursor.GetInt(8) == 1,
                IsSyncOnServer = cursor.GetInt(9) == 1,
                AccountId = cursor.GetLong(10)
            };
        }
    }
}
