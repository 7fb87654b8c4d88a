using System;
using System.IO;
using Android.Runtime;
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
