/*
 * Reads and writes firestation profiles in the fs_profiles SQLite table through raw Android
 * cursors. Each save also publishes a FirestationCreated or FirestationUpdated event on the bus.
 * Reads go through GetWithWhere, or through a query on the signed-in user's account id, and
 * Cursor2Profile maps each row by column position. Set writes the row and publishes the event
 * inside one database transaction. Any exception is reported to analytics and makes Set return 0.
 */
using Android.Content;
using Android.Database.Sqlite;
using Android.OS;
using Firestation.Shared.Events;
using Firestation.Shared.Interfaces;
using Firestation.Shared.Models;
using MassTransit;
using LorneVex.Core.Mobile.Implementations;
using LorneVex.Core.Mobile.Interfaces;
using System;
using System.Collections.Generic;
using System.Text;

namespace Firestation.Shared.Implementations
{
    public class FirestationProfileStore : BaseStore, IFirestationProfileStore
    {
        private readonly IAnalytics _analytics;
        private readonly Identity _identity;
        private readonly IBus _bus;

        /// <summary>
        /// Cursor2Profile reads columns by index in exactly this order (0 is id, 11 is
        /// survey_radius), so adding or reordering a column means changing both places.
        /// </summary>
        static readonly string[] COLUMNS = new string[]
        {
            "id",
            "entity_id",
            "name",
            "address",
            "account_id",
            "gps_lat",
            "gps_lng",
            "send_rejected",
            "send_unaviable",
            "use_new_message",
            "new_message",
            "survey_radius"
        };

        public FirestationProfileStore(SQLiteHelper sql, Identity identity, IBus bus, IAnalytics analytics) : base(sql)
        {
            _analytics = analytics;
            _identity = identity;
            _bus = bus;
        }


        public FirestationProfile Get(long id)
        {
            // Selection arguments are strings, so the numeric id is passed as text.
            return GetWithWhere("id = ?", id.ToString());
        }

        public FirestationProfile GetByEntityId(string entityId)
        {
            return GetWithWhere("entity_id = ?", entityId);
        }

        public List<FirestationProfile> GetMyProfiles()
        {
            var all = new List<FirestationProfile>();
            // Only profiles whose account_id equals the current user's id are returned, sorted by
            // name.
            var cursor = dbHelper.ReadableDatabase.Query("fs_profiles", COLUMNS, "account_id = ?", new string[] { _identity.GetUserId().ToString() }, null, null, "name ASC");
            // On an empty result IsAfterLast is already true, so the loop is skipped and an empty
            // list is returned.
            cursor.MoveToFirst();

            while (!cursor.IsAfterLast)
            {
                var profile = Cursor2Profile(cursor);
                // Rows that Cursor2Profile fails to map come back as null and are left out of the
                // list.
                if (profile != null)
                {
                    all.Add(profile);
                }
                cursor.MoveToNext();
            }
            cursor.Close();

            return all;
        }

        public long Set(FirestationProfile profile)
        {
            if (string.IsNullOrEmpty(profile.EntityId))
            {
                // The new entity id is written onto the caller's profile object, so the caller
                // sees the same id that the event carries.
                profile.EntityId = NewId.NextGuid().ToString();
            }

            var values = new ContentValues();
            values.Put("name", profile.Name);
            values.Put("entity_id", profile.EntityId);
            values.Put("address", profile.Address);
            // The owner is always the signed-in user; profile.AccountId is not used when saving.
            values.Put("account_id", _identity.GetUserId());
            values.Put("gps_lat", profile.GpsLat);
            values.Put("gps_lng", profile.GpsLng);
            // Booleans are stored as 1 or 0, and Cursor2Profile turns them back by comparing with
            // 1.
            values.Put("send_rejected", profile.SendToRejected ? 1 : 0);
            values.Put("send_unaviable", profile.SendToUnaviable ? 1 : 0);
            values.Put("use_new_message", profile.UseNewMessage ? 1 : 0);
            values.Put("new_message", profile.NewCallMessage);
            values.Put("survey_radius", profile.SurveyRadius);

            // For an update the result stays the profile's own id; only an insert replaces it.
            long result = profile.Id;
            var db = dbHelper.WritableDatabase;
            db.BeginTransaction();

            try
            {
                // An Id of zero or less marks a profile that has never been stored, so it is
                // inserted instead of updated.
                if (profile.Id <= 0)
                {
                    // SQLiteDatabase.Insert returns the new row id, and that becomes the value Set
                    // returns.
                    result = db.Insert("fs_profiles", null, values);

                    // Both events are keyed by the profile's entity id and the current user id,
                    // not by the local row id.
                    var eCreated = new FirestationCreated(profile.EntityId, _identity.GetUserId())
                    {
                        Address = profile.Address,
                        GpsLat = profile.GpsLat,
                        GpsLng = profile.GpsLng,
                        Name = profile.Name,
                        NewCallMessage = profile.NewCallMessage,
                        SendToRejected = profile.SendToRejected,
                        SendToUnaviable = profile.SendToUnaviable,
                        SurveyRadius = profile.SurveyRadius,
                        UseNewMessage = profile.UseNewMessage
                    };
                    _bus.Publish(eCreated);
                }
                else
                {
                    // The update matches on the local id. The result is still that id even when no
                    // row matched.
                    db.Update("fs_profiles", values, "id = ?", new string[] { result.ToString() });
                    var eUpdated = new FirestationUpdated(profile.EntityId, _identity.GetUserId())
                    {
                        Address = profile.Address,
                        GpsLat = profile.GpsLat,
                        GpsLng = profile.GpsLng,
                        Name = profile.Name,
                        NewCallMessage = profile.NewCallMessage,
                        SendToRejected = profile.SendToRejected,
                        SendToUnaviable = profile.SendToUnaviable,
                        SurveyRadius = profile.SurveyRadius,
                        UseNewMessage = profile.UseNewMessage
                    };
                    _bus.Publish(eUpdated);
                }

                // Without this call, EndTransaction in the finally block rolls the write back.
                db.SetTransactionSuccessful();
            }
            catch (Exception e)
            {
                _analytics.TrackException(e);
                // An exception skips SetTransactionSuccessful, so the write is rolled back and
                // callers get 0.
                result = 0;
            }
            finally
            {
                db.EndTransaction();
            }

            return result;
        }

        /// <summary>
        /// Returns the first row matching the where clause, or null when nothing matches or the row
        /// cannot be mapped.
        /// </summary>
        FirestationProfile GetWithWhere(string where, params string[] vars)
        {
            var cursor = dbHelper.ReadableDatabase.Query("fs_profiles", COLUMNS, where, vars, null, null, null);

            FirestationProfile item = null;
            cursor.MoveToFirst();
            if (!cursor.IsAfterLast)
            {
                item = Cursor2Profile(cursor);
            }
            cursor.Close();

            return item;
        }

        /// <summary>
        /// Maps a row by column index in COLUMNS order. If reading fails, the error goes to
        /// analytics and the method returns null instead of throwing.
        /// </summary>
        FirestationProfile Cursor2Profile(Android.Database.ICursor cursor)
        {
            try
            {
                return new FirestationProfile
                {
                    Id = cursor.GetLong(0),
                    EntityId = cursor.GetString(1),
                    Name = cursor.GetString(2),
                    Address = cursor.GetString(3),
                    AccountId = cursor.GetLong(4),
                    GpsLat = cursor.GetDouble(5),
                    GpsLng = cursor.GetDouble(6),
                    SendToRejected = cursor.GetInt(7) == 1,
                    SendToUnaviable = cursor.GetInt(8) == 1,
                    UseNewMessage = cursor.GetInt(9) == 1,
                    NewCallMessage = cursor.GetString(10),
                    SurveyRadius = cursor.GetInt(11),
                };

            }
            catch (Exception e)
            {
                _analytics.TrackException(e);
            }

            return null;
        }
    }
}
