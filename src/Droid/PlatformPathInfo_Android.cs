/*
 * IPlatformPathInfo for Android, registered with DependencyService, that returns the absolute path
 * of the app's external cache directory.
 */
using MobileKasseReports.Classes;
using MobileKasseReports.Droid;
using Xamarin.Forms;

[assembly: Dependency(typeof(PlatformPathInfo_Android))]
namespace MobileKasseReports.Droid
{
	public class PlatformPathInfo_Android : IPlatformPathInfo
	{
		public string GetExternalCacheDir()
		{
			return Android.App.Application.Context.ExternalCacheDir.AbsolutePath;
		}
	}
}
