/*
 * Reports the app's own version name, read from the Android package manager for the current
 * package, as the IPackage dependency.
 */
using System;
[assembly: Xamarin.Forms.Dependency(typeof(Melderio.Droid.Package))]
namespace Melderio.Droid
{
    public class Package : IPackage
    {
        public Package()
        {
        }

        public string Version()
        {
            var context = Xamarin.Forms.Forms.Context;
            // Flags value 0 requests no optional package details; only VersionName is read.
            var packageInfo = context.PackageManager.GetPackageInfo(context.PackageName, 0);
            return packageInfo.VersionName;
        }
    }
}
