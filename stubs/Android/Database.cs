// Stand-in for Android.Database and Android.Database.Sqlite: SQLiteOpenHelper and SQLiteDatabase on
// SQLitePCLRaw over a real database file in the phone's data folder, with cursors read into memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.Content;
using Android.Runtime;
using SQLitePCL;

namespace Android.Database
{
    public interface ICursor : IDisposable
    {
        int Count { get; }
        bool IsAfterLast { get; }
        bool MoveToFirst();
        bool MoveToNext();
        int GetColumnIndex(string columnName);
        int GetColumnIndexOrThrow(string columnName);
        string GetString(int columnIndex);
        long GetLong(int columnIndex);
        int GetInt(int columnIndex);
        double GetDouble(int columnIndex);
        bool IsNull(int columnIndex);
        void Close();
    }

    /// <summary>A cursor over rows held in memory, as Android's MatrixCursor.</summary>
    public class MatrixCursor : Java.Lang.Object, ICursor
    {
        private readonly string[] _columns;
        private readonly List<object[]> _rows = new List<object[]>();
        private int _position = -1;

        public MatrixCursor(string[] columnNames) { _columns = columnNames; }

        public void AddRow(object[] columnValues) => _rows.Add(columnValues);

        public int Count => _rows.Count;
        public bool IsAfterLast => _position >= _rows.Count;
        public bool MoveToFirst() { _position = 0; return _rows.Count > 0; }
        public bool MoveToNext() { if (_position < _rows.Count) _position++; return _position < _rows.Count; }
        public int GetColumnIndex(string columnName) => Array.IndexOf(_columns, columnName);

        public int GetColumnIndexOrThrow(string columnName)
        {
            var index = GetColumnIndex(columnName);
            if (index < 0) throw new Java.Lang.IllegalArgumentException($"column '{columnName}' does not exist");
            return index;
        }

        private object Value(int column)
        {
            if (_position < 0 || _position >= _rows.Count) throw new CursorIndexOutOfBoundsException($"Index {_position} requested, with a size of {_rows.Count}");
            return _rows[_position][column];
        }

        public string GetString(int columnIndex) => Value(columnIndex) is object v ? Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture) : null;
        /// <summary>
        /// Text that holds no number gives 0 here, where Android's MatrixCursor parses text with
        /// Long.parseLong and throws NumberFormatException.
        /// </summary>
        public long GetLong(int columnIndex) => ToNumber(Value(columnIndex), s => long.TryParse(s, out var n) ? n : (long)ParseDouble(s), d => (long)d);
        public int GetInt(int columnIndex) => (int)GetLong(columnIndex);
        public double GetDouble(int columnIndex) => ToNumber(Value(columnIndex), ParseDouble, d => d);
        public bool IsNull(int columnIndex) => Value(columnIndex) == null;
        public void Close() { }
        public new void Dispose() { }

        private static double ParseDouble(string s) =>
            double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : 0;

        /// <summary>Numbers read from text or null as SQLite converts them: 0 when there is no number.</summary>
        private static T ToNumber<T>(object value, Func<string, T> fromText, Func<double, T> fromDouble)
        {
            switch (value)
            {
                case null: return fromDouble(0);
                case long l: return typeof(T) == typeof(long) ? (T)(object)l : fromDouble(l);
                case double d: return fromDouble(d);
                default: return fromText(Convert.ToString(value));
            }
        }
    }

    public class CursorIndexOutOfBoundsException : Exception
    {
        public CursorIndexOutOfBoundsException(string message) : base(message) { }
    }

    public class SQLException : Exception
    {
        public SQLException(string message) : base(message) { }
    }
}

namespace Android.Database.Sqlite
{
    public class SQLiteException : SQLException
    {
        public SQLiteException(string message) : base(message) { }
    }

    public interface ICursorFactory { }

    public abstract class SQLiteOpenHelper : Java.Lang.Object
    {
        private readonly Context _context;
        private readonly string _name;
        private readonly int _version;
        private SQLiteDatabase _database;

        /// <summary>
        /// The factory argument is ignored, so every query returns this stub's in-memory
        /// MatrixCursor; Android uses a non-null factory to create the cursors its queries return.
        /// </summary>
        protected SQLiteOpenHelper(Context context, string name, ICursorFactory factory, int version)
        {
            _context = context;
            _name = name;
            _version = version;
        }

        public SQLiteDatabase WritableDatabase => Open();
        public SQLiteDatabase ReadableDatabase => Open();

        public abstract void OnCreate(SQLiteDatabase db);
        public abstract void OnUpgrade(SQLiteDatabase db, int oldVersion, int newVersion);

        /// <summary>Opens DataDir/databases/NAME once, creating or upgrading the schema by user_version.</summary>
        private SQLiteDatabase Open()
        {
            lock (this)
            {
                if (_database != null) return _database;
                var dir = Directory.CreateDirectory(Path.Combine(Runtime.Phone.DataDir, "databases")).FullName;
                var db = new SQLiteDatabase(Path.Combine(dir, _name));
                var current = (int)db.ScalarLong("PRAGMA user_version");
                if (current != _version)
                {
                    db.BeginTransaction();
                    try
                    {
                        // When the file's version is higher than the requested one, OnUpgrade runs
                        // with oldVersion greater than newVersion; Android calls OnDowngrade
                        // instead, which by default throws SQLiteException.
                        if (current == 0) OnCreate(db);
                        else OnUpgrade(db, current, _version);
                        db.ExecSQL("PRAGMA user_version = " + _version);
                        db.SetTransactionSuccessful();
                    }
                    finally
                    {
                        db.EndTransaction();
                    }
                }
                return _database = db;
            }
        }

        public void Close()
        {
            lock (this)
            {
                _database?.Close();
                _database = null;
            }
        }
    }

    /// <summary>
    /// One connection per database file. Transactions nest as on Android: the outermost one commits
    /// when every level was marked successful, otherwise it rolls back.
    /// </summary>
    public class SQLiteDatabase : Java.Lang.Object
    {
        private readonly sqlite3 _db;
        private readonly object _lock = new object();
        private int _depth;
        private bool _success;
        private bool _failed;

        static SQLiteDatabase()
        {
            Batteries_V2.Init();
        }

        internal SQLiteDatabase(string path)
        {
            Path = path;
            Check(raw.sqlite3_open_v2(path, out _db, raw.SQLITE_OPEN_READWRITE | raw.SQLITE_OPEN_CREATE | raw.SQLITE_OPEN_FULLMUTEX, null));
        }

        public string Path { get; }

        public void ExecSQL(string sql) => Execute(sql, null);

        public void ExecSQL(string sql, Java.Lang.Object[] bindArgs) => Execute(sql, bindArgs?.Cast<object>().ToArray());

        public ICursor RawQuery(string sql, string[] selectionArgs) => QueryRows(sql, selectionArgs);

        public ICursor Query(string table, string[] columns, string selection, string[] selectionArgs, string groupBy, string having, string orderBy) =>
            Query(table, columns, selection, selectionArgs, groupBy, having, orderBy, null);

        public ICursor Query(string table, string[] columns, string selection, string[] selectionArgs, string groupBy, string having, string orderBy, string limit)
        {
            var sql = $"SELECT {(columns == null ? "*" : string.Join(", ", columns))} FROM {table}"
                + (string.IsNullOrEmpty(selection) ? "" : " WHERE " + selection)
                + (string.IsNullOrEmpty(groupBy) ? "" : " GROUP BY " + groupBy)
                + (string.IsNullOrEmpty(having) ? "" : " HAVING " + having)
                + (string.IsNullOrEmpty(orderBy) ? "" : " ORDER BY " + orderBy)
                + (string.IsNullOrEmpty(limit) ? "" : " LIMIT " + limit);
            return QueryRows(sql, selectionArgs);
        }

        /// <summary>The new row's id, or -1 when the insert fails (the error is swallowed, as on Android).</summary>
        public long Insert(string table, string nullColumnHack, ContentValues values)
        {
            try { return InsertOrThrow(table, nullColumnHack, values); }
            catch (SQLException) { return -1; }
        }

        public long InsertOrThrow(string table, string nullColumnHack, ContentValues values)
        {
            var keys = values.Values.Keys.ToList();
            var sql = keys.Count == 0
                ? $"INSERT INTO {table} ({nullColumnHack}) VALUES (NULL)"
                : $"INSERT INTO {table} ({string.Join(", ", keys)}) VALUES ({string.Join(", ", keys.Select(_ => "?"))})";
            lock (_lock)
            {
                Execute(sql, keys.Select(k => values.Values[k]).ToArray());
                return raw.sqlite3_last_insert_rowid(_db);
            }
        }

        public int Update(string table, ContentValues values, string whereClause, string[] whereArgs)
        {
            var keys = values.Values.Keys.ToList();
            // Empty values give an UPDATE with nothing after SET, which fails in prepare with
            // SQLiteException; Android rejects empty values up front with
            // IllegalArgumentException.
            var sql = $"UPDATE {table} SET {string.Join(", ", keys.Select(k => k + " = ?"))}" + (string.IsNullOrEmpty(whereClause) ? "" : " WHERE " + whereClause);
            lock (_lock)
            {
                Execute(sql, keys.Select(k => values.Values[k]).Concat(whereArgs ?? new string[0]).ToArray());
                return raw.sqlite3_changes(_db);
            }
        }

        public int Delete(string table, string whereClause, string[] whereArgs)
        {
            lock (_lock)
            {
                Execute($"DELETE FROM {table}" + (string.IsNullOrEmpty(whereClause) ? "" : " WHERE " + whereClause), whereArgs);
                return raw.sqlite3_changes(_db);
            }
        }

        public void BeginTransaction()
        {
            System.Threading.Monitor.Enter(_lock);
            if (_depth++ == 0)
            {
                _failed = false;
                // Android's BeginTransaction starts an EXCLUSIVE transaction; this stub takes an
                // IMMEDIATE one, so other connections to the same file may still read while it is
                // open.
                Execute("BEGIN IMMEDIATE", null);
            }
            else if (!_success)
            {
                _failed = true;
            }
            _success = false;
        }

        /// <summary>
        /// The flag is set without any check; Android throws IllegalStateException when no
        /// transaction is open or the current one is already marked successful.
        /// </summary>
        public void SetTransactionSuccessful() => _success = true;

        public void EndTransaction()
        {
            try
            {
                if (!_success) _failed = true;
                _success = false;
                // With no open transaction, the depth drops below zero here and Monitor.Exit
                // throws SynchronizationLockException because the lock is not held; Android throws
                // IllegalStateException instead.
                if (--_depth == 0) Execute(_failed ? "ROLLBACK" : "COMMIT", null);
            }
            finally
            {
                System.Threading.Monitor.Exit(_lock);
            }
        }

        internal long ScalarLong(string sql)
        {
            var cursor = QueryRows(sql, null);
            cursor.MoveToFirst();
            return cursor.GetLong(0);
        }

        public void Close() => raw.sqlite3_close_v2(_db);

        private void Execute(string sql, object[] args)
        {
            lock (_lock)
            {
                using (var stmt = Prepare(sql, args))
                {
                    var rc = raw.sqlite3_step(stmt);
                    if (rc != raw.SQLITE_DONE && rc != raw.SQLITE_ROW) Check(rc);
                }
            }
        }

        private MatrixCursor QueryRows(string sql, string[] args)
        {
            lock (_lock)
            {
                using (var stmt = Prepare(sql, args))
                {
                    var count = raw.sqlite3_column_count(stmt);
                    var cursor = new MatrixCursor(Enumerable.Range(0, count).Select(i => raw.sqlite3_column_name(stmt, i).utf8_to_string()).ToArray());
                    int rc;
                    while ((rc = raw.sqlite3_step(stmt)) == raw.SQLITE_ROW)
                        cursor.AddRow(Enumerable.Range(0, count).Select(i => ColumnValue(stmt, i)).ToArray());
                    if (rc != raw.SQLITE_DONE) Check(rc);
                    return cursor;
                }
            }
        }

        private static object ColumnValue(sqlite3_stmt stmt, int i)
        {
            switch (raw.sqlite3_column_type(stmt, i))
            {
                case raw.SQLITE_INTEGER: return raw.sqlite3_column_int64(stmt, i);
                case raw.SQLITE_FLOAT: return raw.sqlite3_column_double(stmt, i);
                case raw.SQLITE_NULL: return null;
                case raw.SQLITE_BLOB: return raw.sqlite3_column_blob(stmt, i).ToArray();
                default: return raw.sqlite3_column_text(stmt, i).utf8_to_string();
            }
        }

        private sqlite3_stmt Prepare(string sql, object[] args)
        {
            Check(raw.sqlite3_prepare_v2(_db, sql, out var stmt));
            for (var i = 0; args != null && i < args.Length; i++)
            {
                switch (args[i])
                {
                    case null: raw.sqlite3_bind_null(stmt, i + 1); break;
                    case long l: raw.sqlite3_bind_int64(stmt, i + 1, l); break;
                    case int n: raw.sqlite3_bind_int64(stmt, i + 1, n); break;
                    case bool b: raw.sqlite3_bind_int64(stmt, i + 1, b ? 1 : 0); break;
                    case double d: raw.sqlite3_bind_double(stmt, i + 1, d); break;
                    case float f: raw.sqlite3_bind_double(stmt, i + 1, f); break;
                    default: raw.sqlite3_bind_text(stmt, i + 1, Convert.ToString(args[i], System.Globalization.CultureInfo.InvariantCulture)); break;
                }
            }
            return stmt;
        }

        private void Check(int rc)
        {
            if (rc != raw.SQLITE_OK && rc != raw.SQLITE_DONE && rc != raw.SQLITE_ROW)
                throw new SQLiteException($"{raw.sqlite3_errmsg(_db).utf8_to_string()} (code {rc})");
        }
    }
}
