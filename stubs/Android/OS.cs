// Stand-in for Android.OS: bundles, the build's SDK level (the phone's setting), the main thread's
// Handler on the phone's queue, and the power manager's wake lock (state printed on screen).
using System;
using System.Collections.Generic;
using Android.Runtime;

namespace Android.OS
{
    public enum BuildVersionCodes { Base = 1, Eclair = 5, Kitkat = 19, Lollipop = 21, M = 23, N = 24, O = 26, P = 28, Q = 29 }

    public static class Build
    {
        public static class VERSION
        {
            public static BuildVersionCodes SdkInt => (BuildVersionCodes)Phone.Sdk;
            /// <summary>
            /// Release gives only "9", "8.0" or "7.1", chosen by SDK level, unlike Android, which
            /// reports the device's own version string.
            /// </summary>
            public static string Release => SdkInt >= BuildVersionCodes.P ? "9" : SdkInt >= BuildVersionCodes.O ? "8.0" : "7.1";
        }
    }

    public class Bundle : Java.Lang.Object
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();
        public void PutString(string key, string value) => _values[key] = value;
        public void PutInt(string key, int value) => _values[key] = value;
        public void PutLong(string key, long value) => _values[key] = value;
        public string GetString(string key) => _values.TryGetValue(key, out var v) ? v as string : null;
        public int GetInt(string key, int defaultValue = 0) => _values.TryGetValue(key, out var v) && v is int i ? i : defaultValue;
        public bool ContainsKey(string key) => _values.ContainsKey(key);
        public void Clear() => _values.Clear();
        public ICollection<string> KeySet() => _values.Keys;
        internal object Get(string key) => _values.TryGetValue(key, out var v) ? v : null;
        internal void Put(string key, object value) => _values[key] = value;
    }

    public interface IBinder { }

    public class Looper : Java.Lang.Object
    {
        public static Looper MainLooper { get; } = new Looper();
        /// <summary>
        /// Gives the main looper on every thread, unlike Android, which gives null on a thread that
        /// has no looper.
        /// </summary>
        public static Looper MyLooper() => MainLooper;
    }

    /// <summary>Posts onto the main thread's queue; delays run on the phone's virtual clock.</summary>
    public class Handler : Java.Lang.Object
    {
        public Handler() { }
        /// <summary>
        /// The looper is ignored: all work goes to the phone's single main queue.
        /// </summary>
        public Handler(Looper looper) { }
        public bool Post(Action action) { Phone.Post(action); return true; }
        public bool PostDelayed(Action action, long delayMillis) { Phone.Post(action, delayMillis); return true; }
    }

    [Flags]
    public enum WakeLockFlags { Partial = 1, ScreenDim = 6, ScreenBright = 10, Full = 26, AcquireCausesWakeup = 0x10000000, OnAfterRelease = 0x20000000 }

    public class PowerManager : Java.Lang.Object
    {
        public List<WakeLock> Locks { get; } = new List<WakeLock>();

        public WakeLock NewWakeLock(WakeLockFlags flags, string tag)
        {
            var wakeLock = new WakeLock(flags, tag);
            Locks.Add(wakeLock);
            return wakeLock;
        }

        public bool IsInteractive => true;

        public class WakeLock : Java.Lang.Object
        {
            internal WakeLock(WakeLockFlags flags, string tag) { Flags = flags; Tag = tag; }
            public WakeLockFlags Flags { get; }
            public string Tag { get; }
            public bool IsHeld { get; private set; }
            public void Acquire() { IsHeld = true; Phone.Print($"[power] wake lock {Flags} acquired"); }
            public void Release() { IsHeld = false; Phone.Print("[power] wake lock released"); }
        }
    }
}
