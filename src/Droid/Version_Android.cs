/*
 * Android implementation of IAppVersion, registered with the Xamarin.Forms DependencyService, that
 * reads the installed package's version name and version code from the PackageManager. cHelp uses
 * GetBuild to write and compare the update marker.
 */
using Android.Content;
using Android.Content.PM;
using MobileKasseReports.Classes;
using MobileKasseReports.Droid;
using Xamarin.Forms;

[assembly: Dependency(typeof(Version_Android))]
namespace MobileKasseReports.Droid
{
	public class Version_Android : IAppVersion
	{
		public string GetVersion()
		{
			Context context = Android.App.Application.Context;
            PackageManager manager = context.PackageManager;
            PackageInfo info = manager.GetPackageInfo(context.PackageName, 0);
			
			return info.VersionName; 
        }
		
		public decimal GetBuild()
		{
			Context context = Android.App.Application.Context;
            PackageManager manager = context.PackageManager;
            PackageInfo info = manager.GetPackageInfo(context.PackageName, 0);
			
            // The integer version code is returned as decimal to match the interface.
            return info.VersionCode;
		}
	}
}
