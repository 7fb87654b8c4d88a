/*
 * Builds device and app metadata once and caches it in the provider, so later calls return the
 * same instance. The metadata holds the OS name, the OS release string, an empty device id, and
 * the app version name and code from the package manager.
 */
using Android.App;
using Android.Content;
using Android.OS;
using LorneVex.Core.Mobile.Interfaces;
using LorneVex.Core.Mobile.Models;

namespace Firestation.Shared.Implementations
{
    public class MetadataProvider : IMetadataProvider
    {
        private Metadata _data;
        private readonly Context _context;

        public MetadataProvider(Context context)
        {
            _context = context;
        }

        public Metadata Provide()
        {
            if (_data == null)
            {
                _data = new Metadata
                {
                    Os = "android",
                    DeviceId = string.Empty,
                    OsVersion = Build.VERSION.Release
                };

                // If the package lookup throws, the metadata is cached without version fields, and
                // because _data is already set, the lookup is never tried again.
                try
                {
                    var appInfo = _context.PackageManager.GetPackageInfo(_context.PackageName, 0);
                    _data.AppVersionName = appInfo.VersionName;
                    _data.AppVersionCode = appInfo.VersionCode;
                }
                catch { }
            }
            return _data;
        }
    }

}
