using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AndroidGeraet;
using CloudServer;
using MobileKasseReports.Classes;
using MobileKasseReports.Droid;
using Xamarin.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MobileKasseReports.Tests
{
    /// <summary>
    /// The app on the stand-in device in this process, against the cloud stand-in on loopback.
    /// The phone's ID is "KASSE-" + the device serial; operator code 1234 is known.
    /// </summary>
    static class cTestGeraet
    {
        public const string Id = "KASSE-0123456789ABCDEF";
        public static readonly cCloudServer Server = new cCloudServer(new[] { Id }, new[] { "1234" });

        static cTestGeraet()
        {
            Environment.SetEnvironmentVariable("MOBILEREPORTS_GERAET", Path.Combine(Path.GetTempPath(), "mkr-test-" + Guid.NewGuid().ToString("N")));
            Server.Starte(0);
            Environment.SetEnvironmentVariable("MOBILEREPORTS_CLOUD", "127.0.0.1:" + Server.Port);
        }

        /// <summary>Starts the app through MainActivity with the given connections saved.</summary>
        public static string Starte(params ConnectionItem[] verbindungen)
        {
            if (!Forms.IsInitialized)
                Geraet.Starte(typeof(MainActivity));
            // The app that ran before ends: its MainPage hears no more messages.
            MessagingCenter.Unsubscribe<MainPage>(((NavigationPage)Application.Current.MainPage).RootPage, "CLEARPASSWORD");
            staticVariables.Database.DeleteAllSettingsItemsAsync().Wait();
            staticVariables.Database.DeleteAllAlgSettingsItemsAsync().Wait();
            staticVariables.AllgemeineSettings = new AlgSettings();
            cDatenEneterChannel.Instance.ResetEneterClient();
            foreach (ConnectionItem v in verbindungen)
                staticVariables.Database.SaveSettingsItemAsync(v).Wait();
            Protokoll();
            return Geraet.Starte(typeof(MainActivity));
        }

        public static ConnectionItem Kasse(string prefix = "KASSE") =>
            new ConnectionItem { Bezeichnung = "Kasse 1", ConnectionPrefix = prefix, Workstation = "3" };

        /// <summary>Starts with one connection, picks it and logs in with the code.</summary>
        public static string Angemeldet(string code = "1234")
        {
            Starte(Kasse());
            Befehl("pick pickerConnections Kasse 1");
            Befehl("type txtAnmeldung " + code);
            return Befehl("tap CODE");
        }

        public static string Befehl(string zeile) => Geraet.Befehl(zeile);

        /// <summary>The requests the server got since the last call.</summary>
        public static List<string> Protokoll()
        {
            var liste = new List<string>();
            while (Server.Protokoll.TryDequeue(out string zeile))
                liste.Add(zeile);
            return liste;
        }

        /// <summary>Runs app code on the UI thread, as a page's handler would.</summary>
        public static T AufUi<T>(Func<Task<T>> aktion) => Device.InvokeOnMainThreadAsync(aktion).Result;

        public static INavigation Navigation => Application.Current.MainPage.Navigation;
    }
}
