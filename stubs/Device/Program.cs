// Stand-in for the phone: installs the app on the stand-in Android, then reads the user's commands
// from standard input (a terminal or a pipe) and prints what the phone shows.
using System;
using System.IO;

namespace Firebrigade.Device
{
    public static class Program
    {
        private const string Usage =
            "Options: --data DIR (FIREBRIGADE_DATA), --number PHONE (FIREBRIGADE_PHONE_NUMBER), --sdk N (FIREBRIGADE_SDK, 28),\n" +
            "         --api URL (FIRESTATION_API_URL and FIRESTATION_AUTH_URL)";

        public static int Main(string[] args)
        {
            for (var i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--data": Environment.SetEnvironmentVariable("FIREBRIGADE_DATA", args[i + 1]); break;
                    case "--number": Environment.SetEnvironmentVariable("FIREBRIGADE_PHONE_NUMBER", args[i + 1]); break;
                    case "--sdk": Environment.SetEnvironmentVariable("FIREBRIGADE_SDK", args[i + 1]); break;
                    case "--api":
                        Environment.SetEnvironmentVariable("FIRESTATION_API_URL", args[i + 1]);
                        Environment.SetEnvironmentVariable("FIRESTATION_AUTH_URL", args[i + 1]);
                        break;
                    default: Console.Error.WriteLine(Usage); return 2;
                }
            }
            if (args.Length % 2 != 0) { Console.Error.WriteLine(Usage); return 2; }

            var phone = new PhoneHost(Console.WriteLine);
            phone.Start();
            Console.WriteLine(PhoneHost.Help);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                Console.WriteLine("> " + line);
                if (!phone.Execute(line)) break;
            }
            return 0;
        }
    }
}
