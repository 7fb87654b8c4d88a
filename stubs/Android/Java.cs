// Stand-in for the Java runtime classes that Xamarin.Android binds (Java.Lang, Java.Util, Java.Text,
// Java.Sql, Java.IO): plain .NET behaviour under the names the app calls.
using System;
using System.Globalization;

namespace Java.Lang
{
    public class Object : IDisposable
    {
        public Object() { }
        public Object(IntPtr handle, Android.Runtime.JniHandleOwnership transfer) { }
        /// <summary>
        /// Always IntPtr.Zero because no Java peer object exists, unlike Xamarin.Android, where
        /// Handle is the JNI reference.
        /// </summary>
        public IntPtr Handle => IntPtr.Zero;
        public void Dispose() { Dispose(true); }
        protected virtual void Dispose(bool disposing) { }
    }

    public class Throwable : System.Exception
    {
        public Throwable(string message, System.Exception inner = null) : base(message, inner) { }
        public static Throwable FromException(System.Exception e) => new Throwable(e.Message, e);
    }

    public interface IRunnable
    {
        void Run();
    }

    public class Runnable : Object, IRunnable
    {
        private readonly Action _action;
        public Runnable(Action action) { _action = action; }
        public void Run() => _action();
    }
}

namespace Java.Util
{
    public class Locale : Java.Lang.Object
    {
        private Locale(CultureInfo culture) { Culture = culture; }
        internal CultureInfo Culture { get; }
        public static Locale Default => new Locale(CultureInfo.CurrentCulture);
        public static Locale English => new Locale(CultureInfo.GetCultureInfo("en"));
        public static Locale Us => new Locale(CultureInfo.GetCultureInfo("en-US"));
        public string Language => Culture.TwoLetterISOLanguageName;
    }

    public class Date : Java.Lang.Object
    {
        public Date(long time) { Time = time; }
        public long Time { get; }
        internal DateTime Local => DateTimeOffset.FromUnixTimeMilliseconds(Time).LocalDateTime;
    }

    public class Currency : Java.Lang.Object
    {
        private Currency(string code) { CurrencyCode = code; }
        public string CurrencyCode { get; }
        public static Currency GetInstance(Locale locale)
        {
            var name = locale.Culture.Name;
            // A locale without a region gives the code XXX here; Java's Currency.getInstance
            // throws IllegalArgumentException when the locale's country is not a supported ISO
            // 3166 country.
            return new Currency(name.Contains("-") ? new RegionInfo(name).ISOCurrencySymbol : "XXX");
        }
    }
}

namespace Java.Text
{
    public abstract class DateFormat : Java.Lang.Object
    {
        public abstract Java.Util.Date Parse(string source);
        public abstract string Format(Java.Util.Date date);
    }

    /// <summary>
    /// Java date patterns mapped onto .NET ones (EEE → ddd, a → tt, others as they are).
    /// </summary>
    public class SimpleDateFormat : DateFormat
    {
        private readonly string _pattern;
        private readonly CultureInfo _culture;

        public SimpleDateFormat(string pattern) : this(pattern, Java.Util.Locale.Default) { }

        public SimpleDateFormat(string pattern, Java.Util.Locale locale)
        {
            _pattern = pattern.Replace("EEEE", "dddd").Replace("EEE", "ddd").Replace("a", "tt");
            _culture = locale.Culture;
        }

        public override Java.Util.Date Parse(string source)
        {
            // Parsing is exact and fails with FormatException; Java's SimpleDateFormat is lenient
            // by default and signals failure with ParseException.
            var local = DateTime.ParseExact(source.Trim(), _pattern, _culture, DateTimeStyles.AssumeLocal);
            return new Java.Util.Date(new DateTimeOffset(local).ToUnixTimeMilliseconds());
        }

        public override string Format(Java.Util.Date date) => date.Local.ToString(_pattern, _culture);
    }
}

namespace Java.Sql
{
    public class Date : Java.Util.Date
    {
        private Date(long time) : base(time) { }

        /// <summary>
        /// Reads "yyyy-[m]m-[d]d" as local midnight; any other form throws.
        /// </summary>
        public static Date ValueOf(string s)
        {
            // Other forms throw FormatException here, where Java's Date.valueOf throws
            // IllegalArgumentException.
            var local = DateTime.ParseExact(s, new[] { "yyyy-M-d", "yyyy-MM-dd" }, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal);
            return new Date(new DateTimeOffset(local).ToUnixTimeMilliseconds());
        }
    }
}

namespace Java.Lang
{
    public class ClassCastException : System.InvalidCastException
    {
        public ClassCastException(string message) : base(message) { }
    }

    public class IllegalStateException : System.InvalidOperationException
    {
        public IllegalStateException(string message) : base(message) { }
    }

    public class IllegalArgumentException : System.ArgumentException
    {
        public IllegalArgumentException(string message) : base(message) { }
    }

    public class SecurityException : System.Exception
    {
        public SecurityException(string message) : base(message) { }
    }
}

namespace Java.IO
{
    public class File : Java.Lang.Object
    {
        public File(string path) { AbsolutePath = path; }
        public string AbsolutePath { get; }
        public string Path => AbsolutePath;
    }
}
