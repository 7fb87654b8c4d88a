using System.IO;
using Android.Content;
using Android.Database.Sqlite;
using Firestation.Shared.Models;
using SQLite;

namespace Firestation.Shared
{
    /// <summary>
    /// Opens the app's databases: Android's SQLiteDatabase for the stores that use cursors (alarms,
    /// events, fs_profiles), and SQLite-net for the stores of its models (phone_numbers, fs_members,
    /// alarm_files). The two live in separate files beside each other, so an event saved through
    /// the Android database while a SQLite-net transaction is open is not locked out.
    /// </summary>
    public class SQLiteHelper : SQLiteOpenHelper
    {
        private const string DB_NAME = "firestation.db";
        private const string MODELS_DB_NAME = "firestation-models.db";
        private const int DB_VERSION = 1;

        private bool _modelsCreated;

        public SQLiteHelper(Context context, bool publishEvents) : base(context, DB_NAME, null, DB_VERSION)
        {
            PublishEvents = publishEvents;
        }

        /// <summary>
        /// Whether the stores publish an event for each change.
        /// </summary>
        public bool PublishEvents { get; }

        /// <summary>
        /// A new SQLite-net connection, its tables created from the models on first use; the caller
        /// disposes it.
        /// </summary>
        public SQLiteConnection GetDB()
        {
            var db = new SQLiteConnection(Path.Combine(Path.GetDirectoryName(WritableDatabase.Path), MODELS_DB_NAME));
            if (!_modelsCreated)
            {
                db.CreateTable<PhoneNumber>();
                db.CreateTable<FsMember>();
                db.CreateTable<AlarmFile>();
                _modelsCreated = true;
            }
            return db;
        }

        public override void OnCreate(SQLiteDatabase db)
        {
            db.ExecSQL("CREATE TABLE alarms (id INTEGER PRIMARY KEY AUTOINCREMENT, date TEXT, contact TEXT, message TEXT, firestation_profile_id INTEGER)");
            db.ExecSQL("CREATE TABLE events (id INTEGER PRIMARY KEY AUTOINCREMENT, event_id TEXT, event_type TEXT, timestamp INTEGER, entity_id TEXT, entity_type TEXT, data TEXT, metadata TEXT, is_sync_localy INTEGER, is_sync_on_server INTEGER, account_id INTEGER)");
            db.ExecSQL("CREATE TABLE fs_profiles (id INTEGER PRIMARY KEY AUTOINCREMENT, entity_id TEXT, name TEXT, address TEXT, account_id INTEGER, gps_lat REAL, gps_lng REAL, send_rejected INTEGER, send_unaviable INTEGER, use_new_message INTEGER, new_message TEXT, survey_radius INTEGER)");
        }

        public override void OnUpgrade(SQLiteDatabase db, int oldVersion, int newVersion)
        {
        }
    }
}
