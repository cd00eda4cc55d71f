/*
 * ICloseApplication for Android, found through DependencyService: finishes the Forms activity and
 * the activities beneath it.
 */
using Android.App;
using MobileKasseReports.Classes;
using MobileKasseReports.Droid;
using Xamarin.Forms;

[assembly: Dependency(typeof(CloseApplication_Android))]
namespace MobileKasseReports.Droid
{
	public class CloseApplication_Android : ICloseApplication
	{
		public void closeApplication()
		{
			var activity = (Activity)Forms.Context;
			activity.FinishAffinity();
		}
	}
}
