/*
 * Reads and writes alarm records in the alarms table through Android's SQLite API. Set stores the
 * date as Unix milliseconds text and stamps the current firestation id. Get reads rows newest
 * first and turns each one into an AlarmRecord through Cursor2AlarmRecord, which tries three date
 * formats in turn. A row whose date or columns cannot be read is logged to analytics and dropped,
 * so one bad row does not fail the whole read.
 */
using Android.Content;
using Android.Database;
using Android.Database.Sqlite;
using Firestation.Shared.Interfaces;
using Firestation.Shared.Models;
using LorneVex.Core.Mobile.Interfaces;
using System;
using System.Collections.Generic;
using Java.Text;
using Java.Util;
using System.Text;
using System.Linq;

namespace Firestation.Shared.Implementations
{
    public class AlarmsStore : BaseStore, IAlarmsStore
    {
        /// <summary>
        /// Shared English parser for day name, month name, day, 24-hour time and year. Any zone
        /// name is cut out by the second parser in Cursor2AlarmRecord before this pattern is
        /// applied.
        /// </summary>
        private static readonly DateFormat PARSING_PATTERN = new Java.Text.SimpleDateFormat("EEE MMM dd HH:mm:ss yyyy", Locale.English);

        /// <summary>
        /// The order fixes the cursor indices read in Cursor2AlarmRecord: 0 is id, 1 is date, 2 is
        /// contact and 3 is message.
        /// </summary>
        private static readonly string[] COLUMNS = new string[]
        {
            "id",
            "date",
            "contact",
            "message"
        };
        private readonly LorneVex.Core.Mobile.Interfaces.IAnalytics _analytics;
        private readonly Identity _identity;

        public AlarmsStore(SQLiteHelper sql, LorneVex.Core.Mobile.Interfaces.IAnalytics analytics, 
            Identity identity) : base(sql)
        {
            _analytics = analytics;
            _identity = identity;
        }

        public void Delete(AlarmRecord record)
        {
            var db = dbHelper.WritableDatabase;
            db.Delete("alarms", "id = " + record.Id, null);
        }

        /// <summary>
        /// A positive limit is appended to the order clause, so a limit of 10 gives "id DESC LIMIT
        /// 10". Zero or the default -1 returns every row. No profile filter is applied to the
        /// query.
        /// </summary>
        public List<AlarmRecord> Get(int limit = -1)
        {
            List<AlarmRecord> alarms = new List<AlarmRecord>();

            var db = dbHelper.ReadableDatabase;

            ICursor cursor = db.Query("alarms", COLUMNS, null, null, null, null, "id DESC" + (limit > 0 ? " LIMIT " + limit : ""));
            cursor.MoveToFirst();
            while (!cursor.IsAfterLast)
            {
                var alarm = this.Cursor2AlarmRecord(cursor);
                // A null means Cursor2AlarmRecord could not read the row, so the list can be
                // shorter than the table.
                if(!(alarm is null))
                    alarms.Add(alarm);
                cursor.MoveToNext();
            }

            cursor.Close();
            return alarms;


        }

        public long Set(AlarmRecord alarm)
        {
            var values = new ContentValues();
            values.Put("date", alarm.Date.ToUnixTimeMilliseconds().ToString());
            values.Put("contact", alarm.Contact);
            values.Put("message", alarm.Message);
            // The profile id comes from the identity, not from alarm.FirestationProfileId.
            values.Put("firestation_profile_id", _identity.CurrentFirestationId);

            long id = alarm.Id;

            var db = dbHelper.WritableDatabase;
            // -1, the AlarmRecord default, marks an unsaved record, and InsertOrThrow throws if
            // the insert fails. Any other id is updated in place and returned unchanged, even when
            // no row matched it.
            if (alarm.Id == -1)
            {
                id = db.InsertOrThrow("alarms", null, values);
            }
            else
            {
                db.Update("alarms", values, "id = " + id, null);
            }

            return id;
        }

        /// <summary>
        /// Tries each parser in turn and uses the first that does not throw; when all fail it throws,
        /// so the row is left out.
        /// </summary>
        private DateTimeOffset TryParseDateTime(string strDate, params Func<string, DateTimeOffset>[] converts)
        {
            foreach (var convert in converts)
            {
                try
                {
                    return convert(strDate);
                }
                catch
                {
                    continue;
                }
            }

            throw new FormatException("Unknown date format: " + strDate);
        }

        /// <summary>
        /// strDate is read before the try so the catch can log it. The parsers run in order: Unix
        /// milliseconds (the form Set writes), then the day-name pattern with a zone name, then
        /// Java.Sql.Date.ValueOf for yyyy-mm-dd text.
        /// </summary>
        private AlarmRecord Cursor2AlarmRecord(ICursor cursor)
        {
            var strDate = cursor.GetString(1);
            try
            {
                var record = new AlarmRecord();
                record.Id = cursor.GetLong(0);
                record.Date = TryParseDateTime(
                    strDate,
                    str => DateTimeOffset.FromUnixTimeMilliseconds(long.Parse(str)),
                    str =>
                    {
                        // Stays 0 when no system zone name is found in the text, so the clock time
                        // is then given a zero offset.
                        int offset = 0;
                        // Checks one zone name. On a hit it removes " name" from str, the captured
                        // lambda parameter, so the pattern can parse what is left, and it returns
                        // the given offset hours.
                        Func<string, int, int?> parseDate = (tzn, off) =>
                        {
                            if (!string.IsNullOrEmpty(tzn) && str.Contains(tzn))
                            {
                                str = str.Replace($" {tzn}", string.Empty);
                                return off;
                            }
                            else
                            {
                                return null;
                            }
                        };

                        // The first zone whose standard or daylight name appears in the text wins.
                        // A daylight name gets the base offset plus one hour, so a zone at -5
                        // yields -4 for its daylight name.
                        foreach (TimeZoneInfo tz in TimeZoneInfo.GetSystemTimeZones())
                        {
                            var foundOffset = parseDate(tz.StandardName, tz.BaseUtcOffset.Hours);
                            if (foundOffset == null)
                                foundOffset = parseDate(tz.DaylightName, tz.BaseUtcOffset.Hours + 1);
                            if (foundOffset != null)
                            {
                                offset = foundOffset ?? 0;
                                break;
                            }
                        }

                        // The parsed clock time, read in the device's zone, is given the zone offset
                        // found above, for example "... EST ..." becomes that clock time at -5 hours.
                        return new DateTimeOffset(DateTimeOffset.FromUnixTimeMilliseconds(PARSING_PATTERN.Parse(str).Time).ToLocalTime().DateTime, TimeSpan.FromHours(offset));
                    },
                    str => DateTimeOffset.FromUnixTimeMilliseconds(Java.Sql.Date.ValueOf(str).Time)
                    );

                record.Contact = cursor.GetString(2);
                record.Message = cursor.GetString(3);

                return record;
            }
            catch (Exception e)
            {
                // Any failure, including an id read error or a date none of the parsers accept, is
                // tracked with the raw date text. The record is then dropped by returning null.
                _analytics.TrackEvent("InvalidDate", "Validation", strDate);
                _analytics.TrackException(e);
            }

            return null;
        }
    }
}
