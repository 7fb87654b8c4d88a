using System;

namespace Firestation.Shared.Api
{
    /// <summary>
    /// Backend addresses, each ending with '/'. They come from the settings FIRESTATION_API_URL and
    /// FIRESTATION_AUTH_URL; without them the placeholder hosts stay.
    /// </summary>
    public static class Api
    {
        public static readonly string ROOT_URL = FromSetting("FIRESTATION_API_URL", "https://api.backend.example/");
        public static readonly string AUTH_URL = FromSetting("FIRESTATION_AUTH_URL", "https://identity.backend.example/");

        private static string FromSetting(string name, string fallback)
        {
            var url = Environment.GetEnvironmentVariable(name);
            return string.IsNullOrEmpty(url) ? fallback : url.TrimEnd('/') + "/";
        }
    }
}
