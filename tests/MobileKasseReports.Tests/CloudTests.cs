/*
 * Tests for clsEvaluateInstructions against the loopback test server, checking both the value a
 * call returns and the instructions the server logged. Each test starts the app and sets
 * staticVariables.CommunicationID itself, because no connection is picked.
 */
using System.Linq;
using System.Text;
using MobileKasseReports.Classes;
using Xunit;
using static MobileKasseReports.Tests.cTestGeraet;

namespace MobileKasseReports.Tests
{
    /// <summary>The app's cloud link against the cloud stand-in on loopback.</summary>
    public class CloudTests
    {
        /// <summary>
        /// Runs SendInstAndEvaluate on the UI thread through AufUi in SendAndGet mode and returns
        /// its result string.
        /// </summary>
        static string Sende(string text, string text2 = "") =>
            AufUi(() => clsEvaluateInstructions.SendInstAndEvaluate(text, text2, Navigation, clsEvaluateInstructions.EvalMode.SendAndGet));

        [Fact]
        public void CheckCloudServerConnectionTellsKnownUnknownAndNoServer()
        {
            Starte();

            // The codes are 1 for a known ID, 2 for an unknown one and 3 when no server answers.
            Assert.Equal(1, clsEvaluateInstructions.CheckCloudServerConnection(Id));
            Assert.Equal(2, clsEvaluateInstructions.CheckCloudServerConnection("UNBEKANNT-1"));

            int port = cDatenChannelCloud._port;
            // The client is reset before the port changes so that the next call builds a new
            // connection to port 1.
            cDatenEneterChannel.Instance.ResetEneterClient();
            cDatenChannelCloud._port = 1;
            try
            {
                Assert.Equal(3, clsEvaluateInstructions.CheckCloudServerConnection(Id));
            }
            finally
            {
                cDatenChannelCloud._port = port;
            }
        }

        [Fact]
        public void StatusWordIsReturnedAsItIs()
        {
            Starte();
            staticVariables.CommunicationID = Id;

            Assert.Equal("OK-ID", Sende("TESTCONNECTION-MR", "x"));
            // The text and text2 arguments go out as "text text2|".
            Assert.Equal(new[] { "GETDATA TESTCONNECTION-MR x|" }, Protokoll());
        }

        [Fact]
        public void NotReadyReplyIsPolledUntilTheAnswerComes()
        {
            Starte();
            staticVariables.CommunicationID = Id;

            // SHOW-DBOXDIV is answered "OK", which the server answers "not ready" (1); GETBYTES
            // then gets RETRY (2), then SHOW-REPORT.
            Sende("ZA", "261201|261202|0");

            // Only the first four entries are compared, because more polling follows after them.
            Assert.Equal(new[] { "GETDATA ZA 261201|261202|0|", "GETDATA OK", "GETBYTES", "GETBYTES" }, Protokoll().Take(4));
        }

        [Fact]
        public void SeveralInstructionsSplitByNewinstRunInOrder()
        {
            Starte();
            staticVariables.CommunicationID = Id;
            // NEWINST splits the reply into two instructions, each answered with its own "GETDATA
            // OK"; the result is the one the last instruction gives.
            Server.Anweisungen["ZWEI"] = "LEERZ|NEWINST|DEL-DBOXDIV";

            Assert.Equal("NOFILE", Sende("ZWEI"));
            Assert.Equal(new[] { "GETDATA ZWEI", "GETDATA OK", "GETDATA OK" }, Protokoll());
        }

        [Fact]
        public void GetBytesFromFileMfServerReturnsTheFile()
        {
            Starte();
            staticVariables.CommunicationID = Id;
            // With WS "3" the report file is named from its code and the workstation, giving
            // "TA3.html"; the TA report is requested first so that the server has it.
            staticVariables.WS = "3";
            Sende("TA", "261201|261201|0");

            byte[] datei = clsEvaluateInstructions.GetBytesFromFileMfServer("TA3.html");

            string html = Encoding.UTF8.GetString(datei);
            Assert.StartsWith("<html>", html);
            Assert.Contains("Tagesabschluss", html);
            Assert.Contains("Von 01.12.2026 bis 01.12.2026", html);
        }
    }
}
