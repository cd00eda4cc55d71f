/*
 * Tests that drive the whole app through text commands from cTestGeraet: Starte starts it
 * (optionally with a saved connection from Kasse()), Befehl taps, types, picks, toggles or answers
 * a message and returns the screen as text, and Protokoll gives the instructions the test server
 * received. The tests call Protokoll() before an action to drop earlier entries, so they assume it
 * returns only what came since the previous call. They share static state
 * (staticVariables.Database, cDatenEneterChannel.Instance, cDatenChannelCloud._port,
 * MOBILEREPORTS_CLOUD, Server.Anweisungen), so every test that changes one of these restores it in
 * a finally block.
 */
using System;
using System.Linq;
using MobileKasseReports.Classes;
using Xunit;
using static MobileKasseReports.Tests.cTestGeraet;

namespace MobileKasseReports.Tests
{
    /// <summary>The start, the device's part and going to the background.</summary>
    public class StartTests
    {
        [Fact]
        public void FirstStartThroughMainActivityOpensSettingsWithDeviceIdAndBuild()
        {
            // Starte() without a connection is expected to land on pSettings, because there is
            // nothing yet to pick.
            string bild = Starte();

            Assert.Contains("Seite pSettings", bild);
            Assert.Contains("Label txtDeviceID: 0123456789ABCDEF", bild);
            // The build label is checked on the screen that ADD opens, not on the first screen.
            Assert.Contains("Label lblBuild: Build: 1", Befehl("tap ADD"));
        }

        [Fact]
        public void CustomButtonIsDrawnWithRoundedCorners()
        {
            // "(Ecken 20 px)" is how the screen text reports the button's corner radius.
            Assert.Contains("[SHOWREPORTS]: Bisherige Auswertungen  (Ecken 20 px)", Starte(Kasse()));
        }

        [Fact]
        public void SleepResetsTheEneterClient()
        {
            Starte(Kasse());
            // A connection is picked first so that the app creates an Eneter client; the reference
            // is kept so it can be compared after sleep.
            Befehl("pick pickerConnections Kasse 1");
            cDatenEneterChannel vorher = cDatenEneterChannel.Instance;

            Befehl("sleep");

            // NotSame requires sleep to replace the singleton with a new object; resetting fields
            // on the same object would fail here.
            Assert.NotSame(vorher, cDatenEneterChannel.Instance);
        }
    }

    /// <summary>pSettings and connecting from MainPage.</summary>
    public class SettingsTests
    {
        /// <summary>
        /// Reads through .Result, which blocks the test until the database read completes.
        /// </summary>
        static ConnectionItem[] Verbindungen() => staticVariables.Database.GetSettingsItemsAsync().Result.ToArray();

        /// <summary>
        /// Fills a new connection after ADD without saving it; callers tap SAVEDATA themselves.
        /// </summary>
        static void Neu(string name, string prefix, string ws)
        {
            Befehl("tap ADD");
            Befehl("type txtBezeichnung " + name);
            Befehl("type txtPrefix " + prefix);
            Befehl("type WsEntry " + ws);
        }

        [Fact]
        public void SaveInsertsWithUpperCasePrefixAndRefusesEmptyFields()
        {
            Starte();
            // The prefix has spaces and lower case and the workstation is empty, so the first save
            // must be refused; the expected stored prefix "KASSE" then shows that it is trimmed
            // and upper-cased.
            Neu("Kasse 1", " kasse ", "");
            Assert.Contains("[Meldung] Hinweis: Bitte Workstation angeben!", Befehl("tap SAVEDATA"));
            // The message has to be answered before the page accepts more input.
            Befehl("answer OK");
            Befehl("type WsEntry 3");

            Befehl("tap SAVEDATA");

            // Single also proves that the refused save wrote no row.
            ConnectionItem v = Assert.Single(Verbindungen());
            Assert.Equal(("Kasse 1", "KASSE", "3"), (v.Bezeichnung, v.ConnectionPrefix, v.Workstation));
        }

        [Fact]
        public void EditUpdatesTheConnectionAndKeepsTheHtmlSwitch()
        {
            ConnectionItem kasse = Kasse();
            (kasse.IpAdresse, kasse.Port, kasse.Username, kasse.Password) = ("kassenrechner", 8080, "chef", "geheim");
            Starte(kasse);
            Befehl("tap SETTINGS");
            Befehl("pick pickerConnections Kasse 1");
            Befehl("tap EDIT");
            Befehl("type txtBezeichnung Kasse 2");
            Befehl("toggle tglUseHtml an");

            Befehl("tap SAVEDATA");

            ConnectionItem v = Assert.Single(Verbindungen());
            Assert.Equal(("Kasse 2", "kassenrechner", 8080, "chef", "geheim"), (v.Bezeichnung, v.IpAdresse, v.Port, v.Username, v.Password));
            // UseHtml is stored in the separate general settings table, which must still hold
            // exactly one row.
            Assert.True(Assert.Single(staticVariables.Database.GetAlgSettingsItemsAsync().Result).UseHtml);
        }

        [Fact]
        public void SavingAfterTheLastConnectionWasDeletedWorks()
        {
            Starte(Kasse());
            Befehl("tap SETTINGS");
            Befehl("pick pickerConnections Kasse 1");
            Befehl("tap EDIT");
            // Deletes the only connection, so the next save runs with an empty connection table.
            Befehl("tap DELDATA");
            Assert.Empty(Verbindungen());

            Neu("Kasse 3", "kasse", "4");
            Befehl("tap SAVEDATA");

            Assert.Equal("Kasse 3", Assert.Single(Verbindungen()).Bezeichnung);
            Assert.Single(staticVariables.Database.GetAlgSettingsItemsAsync().Result);

            // A delete that fails is reported.
            Starte();
            Befehl("tap ADD");
            Assert.Contains("[Meldung] Hinweis: Allg. Fehler: ", Befehl("tap DELDATA"));
        }

        [Fact]
        public void TestConnectionChecksTheCloudAndTheRoundTrip()
        {
            Starte(Kasse());
            Befehl("tap SETTINGS");
            Befehl("pick pickerConnections Kasse 1");

            string bild = Befehl("tap TESTCONNECTION-MR");

            Assert.Contains("Verbindung zu Cloudserver vorhanden! ID wurde registriert.", bild);
            Assert.Contains("[Meldung] Hinweis: Verbindungsaufbau erfolgreich!", bild);
            Befehl("answer OK");

            // The operator warning is shown and answered on this page too.
            Server.Anweisungen["TESTCONNECTION-MR"] = "MBOX-O-W|Bediener fehlt im Bedienerstamm";
            try
            {
                Protokoll();
                Assert.Contains("[Meldung] Warnung: Bediener fehlt im Bedienerstamm", Befehl("tap TESTCONNECTION-MR"));
                Befehl("answer OK");
                // Answering the warning with OK goes back to the server as "GETDATA OK".
                Assert.Equal("GETDATA OK", Protokoll().Last());
            }
            finally
            {
                Server.Anweisungen.Remove("TESTCONNECTION-MR");
            }
        }

        [Fact]
        public void PickingAConnectionRunsTheStartAndOpensTheLogin()
        {
            Starte(Kasse());

            string bild = Befehl("pick pickerConnections Kasse 1");

            Assert.Contains("Label lblConnectionName: Verbindung  (Farbe #FF008000)", bild);
            Assert.Contains("Eingabe txtAnmeldung", bild);
            // The order of a start: CHECK, the connection test carrying the device Id,
            // CHECKIFRUNNING, START and GETONLYDATA.
            Assert.Equal(new[] { "CHECK", "GETDATA TESTCONNECTION-MR " + Id + "|", "GETDATA CHECKIFRUNNING", "GETDATA START", "GETONLYDATA" }, Protokoll());
        }

        [Fact]
        public void UnknownIdAndNoServerAreReported()
        {
            Starte(Kasse("FREMD"));
            // With Kasse("FREMD") the cloud is reachable but the ID is expected to be unknown,
            // which gives this message.
            Assert.Contains("[Meldung] Hinweis: Verbindung zum CloudServer vorhanden!", Befehl("pick pickerConnections Kasse 1"));
            Befehl("answer OK");

            // The start takes the cloud's address from MOBILEREPORTS_CLOUD.
            System.Environment.SetEnvironmentVariable("MOBILEREPORTS_CLOUD", "127.0.0.1:1");
            try
            {
                Starte(Kasse());
                Assert.Contains("[Meldung] Hinweis: Verbindungsaufbau zum Server ist fehlgeschlagen!", Befehl("pick pickerConnections Kasse 1"));
                Befehl("answer OK");
            }
            finally
            {
                // The variable, the port and the Eneter client are all reset, because the client
                // built during the failed start still points at port 1.
                System.Environment.SetEnvironmentVariable("MOBILEREPORTS_CLOUD", "127.0.0.1:" + Server.Port);
                cDatenChannelCloud._port = Server.Port;
                cDatenEneterChannel.Instance.ResetEneterClient();
            }
        }
    }
}
