using System;
using System.IO;
using Android.Runtime;
using LightInject;
using Firestation.Stub.Server;
using Microsoft.AspNetCore.Builder;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Firebrigade.Tests
{
    /// <summary>
    /// A fresh phone for each test: its own data folder and the app installed. One backend
    /// replacement serves the whole run on a free loopback port; the API settings point at it.
    /// </summary>
    public abstract class PhoneTest : IDisposable
    {
        protected static readonly WebApplication Server = Program.Start();
        protected static readonly string ServerUrl = Program.BaseAddress(Server);

        static PhoneTest()
        {
            Environment.SetEnvironmentVariable("FIRESTATION_API_URL", ServerUrl);
            Environment.SetEnvironmentVariable("FIRESTATION_AUTH_URL", ServerUrl);
        }

        protected PhoneTest()
        {
            Phone.Reset();
            Phone.DataDir = Path.Combine(Path.GetTempPath(), "firebrigade-tests", Guid.NewGuid().ToString("N"));
            Phone.AppAssembly = typeof(Firebrigade.App.Android.App).Assembly;
            Phone.AppDir = AppContext.BaseDirectory;
            Phone.Print = _ => { };
        }

        public void Dispose()
        {
            Phone.Reset();
        }
    }
}

namespace Firebrigade.Tests
{
    using System.Text;
    using Firebrigade.Device;

    /// <summary>Drives the phone as the REPL does: start, commands, and what the screen shows.</summary>
    public abstract class PhoneHostTest : PhoneTest
    {
        private readonly StringBuilder _output = new StringBuilder();
        protected readonly PhoneHost Host;

        protected PhoneHostTest()
        {
            Host = new PhoneHost(line => _output.AppendLine(line));
            Firebrigade.App.Android.AlertActivity.IsOn = false;
            Firebrigade.App.Android.AlertActivity.IsClosed = false;
        }

        /// <summary>Runs commands and returns what the phone printed for them.</summary>
        protected string Run(params string[] commands)
        {
            _output.Clear();
            foreach (var command in commands) Host.Execute(command);
            return _output.ToString();
        }

        protected string Screen() => Host.Screen();

        /// <summary>A column of the events table, oldest first, for rows of the given type or all.</summary>
        protected static System.Collections.Generic.List<string> Events(string column, string eventType = null)
        {
            var values = new System.Collections.Generic.List<string>();
            var db = AppScope.GetInstance<Firestation.Shared.SQLiteHelper>().ReadableDatabase;
            var cursor = eventType == null
                ? db.Query("events", new[] { column }, null, null, null, null, "id")
                : db.Query("events", new[] { column }, "event_type = ?", new[] { eventType }, null, null, "id");
            while (cursor.MoveToNext()) values.Add(cursor.GetString(0));
            return values;
        }

        /// <summary>The running app's container scope.</summary>
        protected static Scope AppScope => Firebrigade.App.Android.App.ContainerScope;
    }
}
