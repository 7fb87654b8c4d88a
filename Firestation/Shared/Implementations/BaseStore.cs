namespace Firestation.Shared.Implementations
{
    // base stuff, it's menat to not used directly; it's only *base* class
    // for any *Store/Repository* class
    public abstract class BaseStore
    {
        protected readonly SQLiteHelper dbHelper;

        public BaseStore(SQLiteHelper sql)
        {
            dbHelper = sql;
        }
    }
}
