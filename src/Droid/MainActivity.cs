/*
 * Android entry activity. It reads an optional cloud server override, registers the Syncfusion
 * license, initialises dialogs and Xamarin.Forms, then loads the shared App. Rotation and screen
 * size changes are declared as handled, so they do not recreate the activity.
 */
using Acr.UserDialogs;
using Android.App;
using Android.Content.PM;
using Android.OS;
using MobileKasseReports.Classes;

namespace MobileKasseReports.Droid
{
    [Activity(Label = "MobileReports", Theme = "@style/MainTheme", MainLauncher = true, ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation)]
    public class MainActivity : global::Xamarin.Forms.Platform.Android.FormsAppCompatActivity
    {
        protected override void OnCreate(Bundle bundle)
        {
            // Adresse des CloudServers aus MOBILEREPORTS_CLOUD (host:port), sonst die Vorgabe
            string cloud = System.Environment.GetEnvironmentVariable("MOBILEREPORTS_CLOUD");
            if (!string.IsNullOrEmpty(cloud))
            {
                // Expects host:port; a value without a colon or with a non-numeric port throws
                // here during start-up.
                string[] adresse = cloud.Split(':');
                cDatenChannelCloud._serverIP = adresse[0];
                cDatenChannelCloud._port = int.Parse(adresse[1]);
            }

            TabLayoutResource = Resource.Layout.Tabbar;
            ToolbarResource = Resource.Layout.Toolbar;

            Syncfusion.Licensing.SyncfusionLicenseProvider.RegisterLicense("YOUR_SYNCFUSION_LICENSE_KEY");

            // UserDialogs needs the activity before any dialog is shown, so it is set up before
            // the app loads.
            UserDialogs.Init(this);
            base.OnCreate(bundle);

            global::Xamarin.Forms.Forms.Init(this, bundle);
            LoadApplication(new App());
        }
    }
}
