using Android.Content;
using Android.Database.Sqlite;
using SQLite;

namespace Firestation.Shared
{
    /// <summary>
    /// Opens the app's database: Android's SQLiteDatabase for the stores that use cursors, and a
    /// SQLite-net connection on the same file for the others.
    /// </summary>
    public class SQLiteHelper : SQLiteOpenHelper
    {
        private const string DB_NAME = "firestation.db";
        private const int DB_VERSION = 1;

        public SQLiteHelper(Context context, bool publishEvents) : base(context, DB_NAME, null, DB_VERSION)
        {
            PublishEvents = publishEvents;
        }

        /// <summary>
        /// Whether the stores publish an event for each change.
        /// </summary>
        public bool PublishEvents { get; }

        /// <summary>
        /// A new SQLite-net connection; the caller disposes it.
        /// </summary>
        public SQLiteConnection GetDB()
        {
            return new SQLiteConnection(WritableDatabase.Path);
        }

        public override void OnCreate(SQLiteDatabase db)
        {
            db.ExecSQL("CREATE TABLE alarms (id INTEGER PRIMARY KEY AUTOINCREMENT, date TEXT, contact TEXT, message TEXT, firestation_profile_id INTEGER)");
            db.ExecSQL("CREATE TABLE events (id INTEGER PRIMARY KEY AUTOINCREMENT, event_id TEXT, event_type TEXT, timestamp INTEGER, entity_id TEXT, entity_type TEXT, data TEXT, metadata TEXT, is_sync_localy INTEGER, is_sync_on_server INTEGER, account_id INTEGER)");
            db.ExecSQL("CREATE TABLE fs_profiles (id INTEGER PRIMARY KEY AUTOINCREMENT, entity_id TEXT, name TEXT, address TEXT, account_id INTEGER, gps_lat REAL, gps_lng REAL, send_rejected INTEGER, send_unaviable INTEGER, use_new_message INTEGER, new_message TEXT, survey_radius INTEGER)");
            db.ExecSQL("CREATE TABLE phone_numbers (id INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL, name TEXT NOT NULL, phone TEXT NOT NULL, firestation_profile_id INTEGER)");
            db.ExecSQL("CREATE TABLE fs_members (id INTEGER PRIMARY KEY, user_id INTEGER, firestation_profile_id INTEGER, name TEXT, role TEXT, is_confirmed INTEGER, entity_id TEXT, is_online INTEGER, phone TEXT)");
            db.ExecSQL("CREATE TABLE alarm_files (id INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL, name TEXT NOT NULL, file_path TEXT NOT NULL, account_id INTEGER)");
        }

        public override void OnUpgrade(SQLiteDatabase db, int oldVersion, int newVersion)
        {
        }
    }
}
