/*
 * Describes the device and app build, with constants for three platform names; Os is "n/a" until
 * it is set.
 */
namespace LorneVex.Core.Mobile.Models
{
    public class Metadata
    {
        public const string OS_ANDROID = "android";
        public const string OS_IOS = "ios";
        public const string OS_WINDOWS = "windows";

        public string Os { get; set; } = "n/a";
        public string DeviceId { get; set; }
        public string OsVersion { get; set; }
        public string AppVersionName { get; set; }
        public int AppVersionCode { get; set; }
    }
}
