/*
 * Sets up the root navigation page, shares it through staticVariables, and checks the outcome of
 * the last update before testing the server connection. TestVerbindung reads an update status with
 * cHelp.ReadUpdateFile, and depending on it shows dialogs, writes a marker file or sends an
 * instruction through clsEvaluateInstructions. It then sends a connection test carrying the device
 * serial number. OnSleep resets the data channel client when the app goes to the background.
 */
using Acr.UserDialogs;
using MobileKasseReports.Classes;
using System;
using System.CodeDom.Compiler;
using System.IO;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace MobileKasseReports
{
    public partial class App : Xamarin.Forms.Application
    {
        

        public App()
        {
            InitializeComponent();
            
            switch (Device.RuntimePlatform)
            {
                case Device.iOS:
                    break;

                case Device.Android:
                    break;
            }

            // Wrapping the start page in a NavigationPage gives it a Navigation stack, which the
            // instructions sent below use through Application.Current.MainPage.Navigation.
            MainPage = new NavigationPage(new MainPage());
            staticVariables.MainPage = MainPage;
        }

        /// <summary>
        /// Being async void, callers cannot await it or catch its exceptions, and it returns to
        /// them at its first await.
        /// </summary>
        public async void TestVerbindung()
        {
            int updateStatus = cHelp.ReadUpdateFile();

            // Status 1, 2 and 3 each pick a path; 0 and any other value go straight to the
            // connection test.
            switch(updateStatus)
            {
                case 1:
                    AlertConfig ac = new AlertConfig();
                        
                    ac.Message = "Update ist fehlgeschlagen oder es wurde abgebrochen! Update wird wiederholt!";
                    ac.OkText = "Weiter";
                    ac.SetTitle("Error");

                    await UserDialogs.Instance.AlertAsync(ac);

                    break;

                case 2:
                    await clsEvaluateInstructions.SendInstAndEvaluate("WRITE-UPDATEFILE-MK", "", Xamarin.Forms.Application.Current.MainPage.Navigation, clsEvaluateInstructions.EvalMode.SendAndGet);
                    break;

                case 3:
                    int counter = 0;
                    bool reupdateRequested = false;

                    // Pressing ABBRECHEN raises counter from 0 up to 5 with a 500 ms pause each
                    // time, so the sixth cancel ends the loop; pressing WIEDERHOLEN leaves at
                    // once.
                    while(true)
                    {
                        var result = await MainPage.DisplayAlert("Achtung", "Es wurde keine neuere Version installiert."
                            + "Ein Update wurde nicht durchgeführt!!! Drücken sie WIEDERHOLEN damit das Update wiederholt werden kann und später auf INSTALLIEREN damit die Software aktualisiert werden kann.", "WIEDERHOLEN", "ABBRECHEN");

                        if(result == true)
                        {
                            var platformPathInfo = DependencyService.Get<IPlatformPathInfo>();
                            var externalFilesDir = platformPathInfo.GetExternalCacheDir();
                            
                            string fileName = externalFilesDir + "/reupdate.txt";

                            // The marker file toggles: a retry without it creates it and skips the
                            // warning, while a retry with it present deletes it and ends with the
                            // warning instead.
                            if (File.Exists(fileName) == true)
                            {
                                File.Delete(fileName);
                                break;
                            }

                            File.WriteAllText(fileName, "Noch ein Update für diese Version");

                            reupdateRequested = true;
                            break;
                        }
                        else
                        {
                            if (counter >= 5)
                                break;

                            counter++;
                            await Task.Delay(500);
                        }
                    }

                    // Only a freshly written marker skips the final warning and the
                    // WRITE-UPDATEFILE-MK instruction.
                    if (reupdateRequested)
                        break;

                    await MainPage.DisplayAlert("Achtung", "Sie haben keine neuere Version installiert!!! Bitte kontaktieren sie ihren Händler, falls Probleme auftreten!", "AKZEPTIEREN");
                    await clsEvaluateInstructions.SendInstAndEvaluate("WRITE-UPDATEFILE-MK", "", Xamarin.Forms.Application.Current.MainPage.Navigation, clsEvaluateInstructions.EvalMode.SendAndGet);

                    break;

                case 0:
                    break;

            }


            // Reached after every status branch, so the connection test follows any update
            // handling.
            await clsEvaluateInstructions.SendInstAndEvaluate("TESTCONNECTION-MR", cHelp.GetSerialNumber(), Xamarin.Forms.Application.Current.MainPage.Navigation, clsEvaluateInstructions.EvalMode.SendAndGet);
        }

        protected override void OnStart()
        {
            // Handle when your app starts
        }

        protected override void OnSleep()
        {
            if (cDatenChannel.Instance != null)
            {
                // Stop Eneter channel for data exchange
                cDatenEneterChannel.Instance.ResetEneterClient();
            }
        }

        protected override void OnResume()
        {
            // Handle when your app resumes
        }
    }
}
