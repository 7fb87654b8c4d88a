using System;
using System.IO;
using Android.Runtime;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Firebrigade.Tests
{
    /// <summary>
    /// A fresh phone for each test: its own data folder, the app installed, the backend pointed at
    /// a closed local port unless a test starts one.
    /// </summary>
    public abstract class PhoneTest : IDisposable
    {
        static PhoneTest()
        {
            if (Environment.GetEnvironmentVariable("FIRESTATION_API_URL") == null)
                Environment.SetEnvironmentVariable("FIRESTATION_API_URL", "http://127.0.0.1:9/");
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
