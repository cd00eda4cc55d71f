/*
 * End-to-end tests of logging in, requesting reports, the history of reports and the dialogs the
 * server sends, all driven through cTestGeraet's text commands. Angemeldet() starts with a
 * connection and logs in. The tests then pick a report, set dates with commands such as "date
 * datVon heute-1", tap START, and compare the instruction in Protokoll with the viewer shown on
 * the returned screen. Server.Anweisungen adds replies for extra codes, and Tag formats expected
 * dates the way the instructions carry them.
 */
using System;
using System.Linq;
using MobileKasseReports.Classes;
using Xunit;
using static MobileKasseReports.Tests.cTestGeraet;

namespace MobileKasseReports.Tests
{
    /// <summary>Login, reports, history and the server's instructions.</summary>
    public class ReportTests
    {
        /// <summary>The saved code; the app saves it without waiting, so the read waits a little.</summary>
        static string Gespeicherter
        {
            get
            {
                System.Threading.Thread.Sleep(500);
                // Single() throws if more than one connection is saved, so every test must start
                // with exactly one.
                return staticVariables.Database.GetSettingsItemsAsync().Result.Single().Code;
            }
        }

        /// <summary>
        /// Gives the day that lies tage days from today as yyMMdd; for example Tag(-1) is yesterday
        /// in the form used in "GETDATA TA …|…|0|".
        /// </summary>
        static string Tag(int tage) => DateTime.Today.AddDays(tage).ToString("yyMMdd");

        [Fact]
        public void LoginShowsTheReportsAndSavesTheCodeWhichLogsInByItselfNextTime()
        {
            Assert.Contains("Auswahl pickerAuswertung", Angemeldet());
            // Angemeldet() without an argument logs in with the code 1234, as the saved code
            // shows.
            Assert.Equal("1234", Gespeicherter);

            ConnectionItem kasse = Kasse();
            kasse.Code = "1234";
            Starte(kasse);

            Assert.Contains("Auswahl pickerAuswertung", Befehl("pick pickerConnections Kasse 1"));
            // With the code saved, picking the connection sends it on its own and skips the login
            // screen.
            Assert.Contains("GETDATA 1234", Protokoll());
        }

        [Fact]
        public void UnknownOperatorIsWarnedAndLoginAsked()
        {
            Assert.Contains("[Meldung] Warnung: Bediener fehlt im Bedienerstamm", Angemeldet("999"));
            string bild = Befehl("answer OK");

            Assert.Contains("Eingabe txtAnmeldung", bild);
            Assert.DoesNotContain("Auswahl pickerAuswertung", bild);
            // The ?? "" lets both null and an empty code pass, since after a warned login nothing
            // is saved.
            Assert.Equal("", Gespeicherter ?? "");
        }

        [Fact]
        public void LogoutSendsCAndClearsTheSavedCode()
        {
            Angemeldet();
            // The log is cleared first so that First() is the instruction sent by the logout.
            Protokoll();

            Assert.Contains("Eingabe txtAnmeldung", Befehl("tap LOGOUT"));
            Assert.Equal("GETDATA C", Protokoll().First());
            Assert.Equal("", Gespeicherter);
        }

        [Fact]
        public void RestartWaitsUntilTheInterfaceRunsAgain()
        {
            Starte(Kasse());
            Befehl("pick pickerConnections Kasse 1");
            Befehl("type txtAnmeldung restart");
            Assert.Contains("[Meldung] Hinweis: Das Interface wurde neu gestartet", Befehl("tap CODE"));

            string bild = Befehl("answer OK");

            Assert.Contains("Eingabe txtAnmeldung", bild);
            // After OK the app is expected to poll CHECKIFRUNNING exactly three times after the
            // restart before showing the login again.
            Assert.Equal(3, Protokoll().SkipWhile(z => z != "GETDATA RESTART").Count(z => z == "GETDATA CHECKIFRUNNING"));
        }

        [Fact]
        public void DailyClosingRefusesTodayAndShowsTheReportOfYesterday()
        {
            Angemeldet();
            Befehl("pick pickerAuswertung Tagesabschluss");
            Assert.Contains("Das Datum muss kleiner als das Tagesdatum sein!", Befehl("tap START"));
            Befehl("answer OK");
            Befehl("date datVon heute-1");
            Protokoll();

            string bild = Befehl("tap START");

            // Only datVon was set, yet both dates are yesterday, so the daily closing sends the
            // Von date as both its from and to date.
            Assert.Equal("GETDATA TA " + Tag(-1) + "|" + Tag(-1) + "|0|", Protokoll().First());
            Assert.Contains("SfPdfViewer pdfViewerControl: Tagesabschluss Workstation 3 Von " + DateTime.Today.AddDays(-1).ToString("dd.MM.yyyy"), bild);
        }

        [Fact]
        public void RangeReportsRefuseFromAfterToAndTheFuture()
        {
            Angemeldet();
            Befehl("pick pickerAuswertung Artikelstatistik");
            Befehl("date datVon heute-1");
            Befehl("date datBis heute-2");
            Assert.Contains("Das Bis-Datum muss größer als das Von-Datum sein!", Befehl("tap START"));
            Befehl("answer OK");
            Befehl("date datBis heute+1");
            // ToShortDateString uses the current culture, so the expected text matches only when
            // the app formats the date in that same culture.
            Assert.Contains("Das Bis-Datum " + DateTime.Today.AddDays(1).ToShortDateString() + " ist größer als das aktuelle Datum!", Befehl("tap START"));
            Befehl("answer OK");
            Befehl("date datBis heute");
            Protokoll();

            Befehl("tap START");

            // With Von set to yesterday and Bis to today, both are sent in yyMMdd.
            Assert.Equal("GETDATA AR " + Tag(-1) + "|" + Tag(0) + "|0|", Protokoll().First());
        }

        [Fact]
        public void OpenTablesSendGroupingOutputTypeAndCollectiveTables()
        {
            Angemeldet();
            Befehl("pick pickerAuswertung Belegte Tische/Konten");
            // A grouping forbids "Zeilen einzeln": the output type moves to the second one.
            Befehl("pick pickerGruppierung nach Bediener");
            Assert.Contains("Diese Auswahl ist nicht gültig.", Befehl("pick pickerAusgabeart Zeilen einzeln"));
            Befehl("answer OK");
            Befehl("toggle tglSammeltische an");
            Protokoll();

            string bild = Befehl("tap START");

            // The screen text confirms the mapping: "B" is the grouping by operator, "2" the
            // output type and "1" the collective tables switch.
            Assert.Equal("GETDATA BT 0|B|2|1|", Protokoll().First());
            Assert.Contains("Gruppierung: B Ausgabeart: 2 Sammeltische: ja", bild);
        }

        [Fact]
        public void HtmlReportIsShownInTheWebView()
        {
            Angemeldet();
            // UseHtml is set directly on the settings in memory, not through the switch on
            // pSettings.
            staticVariables.AllgemeineSettings.UseHtml = true;
            Befehl("pick pickerAuswertung Zahlungsaufstellung");
            Befehl("date datVon heute-2");

            string bild = Befehl("tap START");

            // With HTML on, the report is fetched as a file named from its code and workstation 3
            // and shown in the WebView.
            Assert.Contains("GETMFSERVERFILE ZA3.html", Protokoll());
            Assert.Contains("Web _webViewHtml: Zahlungsaufstellung Workstation 3 Von", bild);
            Assert.Contains("(Zoom 115%, JavaScript an)", bild);
        }

        [Fact]
        public void HistoryShowsEarlierReportsAndTheTrashEmptiesIt()
        {
            Angemeldet();
            Befehl("pick pickerAuswertung Warengruppenstatistik");
            Befehl("tap START");
            // Going back to the report page lets a second report run, so the history holds two
            // entries.
            Befehl("back");
            Befehl("pick pickerAuswertung Belegte Tische/Konten");
            Befehl("tap START");
            Befehl("back");

            string bild = Befehl("tap SHOWREPORTS");
            Assert.Contains("Auswahl pickerAuswertungen (Auswertungen): WG Kasse 1 ", bild);
            Assert.Contains("BT Kasse 1 aktuell", bild);
            // Index 0 opens the first entry, the product group report, in the PDF viewer.
            Assert.Contains("SfPdfViewer pdfViewerControl: Warengruppenstatistik", Befehl("pick pickerAuswertungen 0"));

            bild = Befehl("tap DEL");

            // Line endings are normalised so the empty list matches whether the screen uses \n or
            // \r\n.
            Assert.Contains("Auswahl pickerAuswertungen (Auswertungen): \r\n", bild.Replace("\n", "\r\n").Replace("\r\r", "\r"));
            Assert.Empty(staticVariables.SelAuswertungenListe);
        }

        [Fact]
        public void DialogsAreAnsweredBackToTheServer()
        {
            Server.Anweisungen["701"] = "MBOX-YN-Q|Bon drucken?";
            Server.Anweisungen["702"] = "MBOX-RC-Q|Nochmal?";
            // The two parts after the type are shown on one line, joined by a space.
            Server.Anweisungen["703"] = "MBOX-O-I-X|Zeile 1|Zeile 2";
            Starte(Kasse());
            Befehl("pick pickerConnections Kasse 1");

            Befehl("type txtAnmeldung 701");
            Assert.Contains("[Meldung] Frage: Bon drucken?  <OK> <Abbrechen>", Befehl("tap CODE"));
            Befehl("answer OK");
            Befehl("type txtAnmeldung 702");
            Assert.Contains("[Meldung] Frage: Nochmal?  <Wiederholen> <Abbrechen>", Befehl("tap CODE"));
            Befehl("answer Abbrechen");
            Befehl("type txtAnmeldung 703");
            Assert.Contains("[Meldung] Info: Zeile 1 Zeile 2", Befehl("tap CODE"));
            Befehl("answer OK");

            // Each answer goes back as one instruction: OK on the yes/no question becomes Y,
            // Abbrechen on the retry question becomes C, and OK on the info becomes OK.
            Assert.Equal(new[] { "GETDATA 701", "GETDATA Y", "GETDATA 702", "GETDATA C", "GETDATA 703", "GETDATA OK" }, Protokoll().SkipWhile(z => z != "GETDATA 701"));
        }
    }
}
