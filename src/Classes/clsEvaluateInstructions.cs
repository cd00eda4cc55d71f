/*
 * Exchanges instructions with a remote server and acts on the replies. Each request goes over one
 * of three channels, chosen on every call from staticVariables.IsEneterFramework and
 * Device.RuntimePlatform: the Eneter channel, or the Android or iOS cloud service client. Reply
 * bytes are unpacked, decoded as Windows-1252 and split into lines, and EvaluateCommands then runs
 * each block of lines as a command that shows a dialog, drives the MainPage or sends an answer
 * back. SendInstAndEvaluate and EvaluateCommands call each other, so one exchange can chain
 * several dialogs until a command returns without sending anything. One-byte frames carry status
 * codes, and both text and file fetches poll for about 120 seconds while the server answers "not
 * ready".
 */
using Acr.UserDialogs;
using Android.Graphics;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace MobileKasseReports.Classes
{
    /// <summary>
    /// Holds only static members, so aktPage and the channel singletons it uses are shared by every
    /// caller.
    /// </summary>
    class clsEvaluateInstructions
    {
        public enum MessageboxArt
        {
            MBOX_O_W = 0,
            MBOX_O_I = 1,
            MBOX_O_Q = 2,
            MBOX_O_C = 3,
            MBOX_YN_W = 4,
            MBOX_YN_I = 5,
            MBOX_YN_Q = 6,
            MBOX_YN_C = 7,
            MBOX_RC_W = 8,
            MBOX_RC_I = 9,
            MBOX_RC_Q = 10,
            MBOX_RC_C = 11,
            MBOX_O_I_X =12


        }

        /// <summary>
        /// Read by EvaluateCommands as the page to take off the navigation stack after a command,
        /// and by both evaluators as the host for error and timeout alerts. When it is null, the
        /// removal and those alerts are skipped.
        /// </summary>
        static ContentPage aktPage;

        /// <summary>
        /// Shows one dialog and turns the button pressed into the short answer string that
        /// EvaluateCommands sends back to the server. The Navigation argument is not read here.
        /// </summary>
        public static async Task<string> EvaluateMessagebox(MessageboxArt art, string text, INavigation Navigation)
        {
            // Closes any loading overlay first, such as the one SHOW-DBOXDIV opens, so the dialog
            // is not opened while that overlay is still up.
            UserDialogs.Instance.HideLoading();

            // On iOS the hide gets 50 ms before the alert is opened.
            if (Device.RuntimePlatform == Device.iOS)
                await Task.Delay(50);

            AlertConfig ac = new AlertConfig();

            switch (art)
            {
                // The alert cases differ only in title, and each one returns "OK" once the alert
                // is dismissed.
                case MessageboxArt.MBOX_O_C:
                    ac.Title = "Mitteilung";
                    ac.OkText = "OK";
                    ac.SetMessage(text);
                    await UserDialogs.Instance.AlertAsync(ac);
                    return "OK";
                case MessageboxArt.MBOX_O_I:
                    ac.Title = "Info";
                    ac.OkText = "OK";
                    ac.SetMessage(text);
                    await UserDialogs.Instance.AlertAsync(ac);
                    return "OK";
                case MessageboxArt.MBOX_O_Q:
                    ac.Title = "Frage";
                    ac.OkText = "OK";
                    ac.SetMessage(text);
                    await UserDialogs.Instance.AlertAsync(ac);
                    return "OK";
                case MessageboxArt.MBOX_O_W:
                    ac.Title = "Warnung";
                    ac.OkText = "OK";
                    ac.SetMessage(text);
                    await UserDialogs.Instance.AlertAsync(ac);
                    return "OK";
                case MessageboxArt.MBOX_O_I_X:
                    ac.Title = "Info";
                    ac.OkText = "OK";
                    ac.SetMessage(text);
                    await UserDialogs.Instance.AlertAsync(ac);
                    return "OK";

                // ConfirmAsync yields true when the OK button is pressed, which maps to "Y"; any
                // other outcome maps to "C".
                case MessageboxArt.MBOX_YN_C:
                    ConfirmConfig cc1 = new ConfirmConfig();
                    cc1.Message = text;
                    cc1.Title = "Mitteilung";
                    cc1.OkText = "OK";
                    cc1.CancelText = "Abbrechen";
                    if (await UserDialogs.Instance.ConfirmAsync(cc1))
                        return "Y";
                    else
                        return "C";
                case MessageboxArt.MBOX_YN_I:
                    ConfirmConfig cc2 = new ConfirmConfig();
                    cc2.Message = text;
                    cc2.OkText = "OK";
                    cc2.Title = "Info";
                    cc2.CancelText = "Abbrechen";
                    if (await UserDialogs.Instance.ConfirmAsync(cc2))
                        return "Y";
                    else
                        return "C";
                case MessageboxArt.MBOX_YN_Q:
                    ConfirmConfig cc3 = new ConfirmConfig();
                    cc3.Message = text;
                    cc3.OkText = "OK";
                    cc3.Title = "Frage";
                    cc3.CancelText = "Abbrechen";
                    if (await UserDialogs.Instance.ConfirmAsync(cc3))
                        return "Y";
                    else
                        return "C";
                case MessageboxArt.MBOX_YN_W:
                    ConfirmConfig cc4 = new ConfirmConfig();
                    cc4.Message = text;
                    cc4.OkText = "OK";
                    cc4.Title = "Warnung";
                    cc4.CancelText = "Abbrechen";
                    if (await UserDialogs.Instance.ConfirmAsync(cc4))
                        return "Y";
                    else
                        return "C";
                // In the RC cases the confirming button is labelled Wiederholen, and pressing it
                // returns "R" instead of "Y".
                case MessageboxArt.MBOX_RC_C:
                    ConfirmConfig cc5 = new ConfirmConfig();
                    cc5.Message = text;
                    cc5.OkText = "Wiederholen";
                    cc5.Title = "Mitteilung";
                    cc5.CancelText = "Abbrechen";
                    if (await UserDialogs.Instance.ConfirmAsync(cc5))
                        return "R";
                    else
                        return "C";
                case MessageboxArt.MBOX_RC_I:
                    ConfirmConfig cc6 = new ConfirmConfig();
                    cc6.Message = text;
                    cc6.OkText = "Wiederholen";
                    cc6.Title = "Info";
                    cc6.CancelText = "Abbrechen";
                    if (await UserDialogs.Instance.ConfirmAsync(cc6))
                        return "R";
                    else
                        return "C";
                case MessageboxArt.MBOX_RC_W:
                    ConfirmConfig cc7 = new ConfirmConfig();
                    cc7.Message = text;
                    cc7.OkText = "Wiederholen";
                    cc7.Title = "Warnung";
                    cc7.CancelText = "Abbrechen";
                    if (await UserDialogs.Instance.ConfirmAsync(cc7))
                        return "R";
                    else
                        return "C";
                case MessageboxArt.MBOX_RC_Q:
                    ConfirmConfig cc8 = new ConfirmConfig();
                    cc8.Message = text;
                    cc8.OkText = "Wiederholen";
                    cc8.Title = "Frage";
                    cc8.CancelText = "Abbrechen";
                    if (await UserDialogs.Instance.ConfirmAsync(cc8))
                        return "R";
                    else
                        return "C";
            }

            // A value outside the listed cases shows no dialog and counts as a cancel.
            return "C";
        }

        /// <summary>
        /// Formats an Android packed colour as an #AARRGGBB hex string. For example, alpha 255, red
        /// 51, green 102 and blue 153 give "#FF336699".
        /// </summary>
        public static string ColorToHex(int color)
        {
            int alpha = Android.Graphics.Color.GetAlphaComponent(color);
            int blue = Android.Graphics.Color.GetBlueComponent(color);
            int green = Android.Graphics.Color.GetGreenComponent(color);
            int red = Android.Graphics.Color.GetRedComponent(color);

            // Alpha is written first, then red, green and blue, each as two upper-case hex digits.
            return String.Format("#{0:X2}{1:X2}{2:X2}{3:X2}", alpha, red, green, blue);
        }

        private static async Task<List<string>> GetStringList(string[] eintraege)
        {
            List<string> ergebnis = new List<string>();

            bool erster = true;

            Task t = Task.Run(() =>
            {
                Parallel.ForEach(eintraege, s =>
                {
                    if (erster == true)
                    {
                        erster = false;
                        return;
                    }

                    ergebnis.Add(s);
                });
            });

            await t;

            return ergebnis;
        }

        /// <summary>
        /// Runs one block of reply lines. retval[0] is the command word and retval[1] is the text
        /// for the dialog and loading commands. Most commands return "", NO-INSTRUCTION and
        /// RESTARTED return their own words, and any exception gives "ERROR". Commands that answer
        /// the server go through SendInstAndEvaluate again, so the next reply is evaluated before
        /// this call finishes.
        /// </summary>
        public static async Task<string> EvaluateCommands(string[] retval, INavigation Navigation, bool returnImmediately)
        {
            try
            {
                // aktPage is read once here, and the removal after the switch uses this value
                // rather than whatever aktPage holds by then.
                Page prevPage = aktPage;

                switch (retval[0])
                {
                    // Answers with TESTOK and evaluates the server's reply, but returns ""
                    // whatever that reply gives.
                    case "TESTMIEXE":
                        await SendInstAndEvaluate("TESTOK", "", Navigation, EvalMode.SendAndGet);
                        return "";
                    // These words are handed back unchanged to the caller when the reply held a
                    // single block, since SendInstAndEvaluate returns this method's result in that
                    // case.
                    case "NO-INSTRUCTION":
                        return "STARTAPP";
                    case "RESTARTED":
                        return "RESTART-OK";
                    case "WRITE-UPDATEFILE-OK":
                        // The toast stays for three seconds and is not awaited.
                        UserDialogs.Instance.Toast("Update wurde erfolgreich durchgeführt!", TimeSpan.FromSeconds(3));
                        return "";
                    case "CLOSE-UPDATE":
                        cHelp.CloseAndUpdateApplication();
                        return "";
                    case "UPDATE-AVAILABLE":
                        AlertConfig ac = new AlertConfig();
                        ac.Title = "Mitteilung";
                        ac.OkText = "OK";
                        ac.SetMessage("Software ist nicht aktuell! Bitte auf App-Store schauen, ob es eine neuere Version gibt!");
                        await UserDialogs.Instance.AlertAsync(ac);
                        return "";
                    // The top page is the last entry of NavigationStack, and the reset only
                    // happens when that page is a MainPage.
                    case "LOST-CONNECTION":
                        if (Navigation.NavigationStack[Navigation.NavigationStack.Count - 1] is MainPage connectionPage)
                        {
                            await connectionPage.CheckOrResetConnection();
                        }
                        return "";
                    // The SHOW cases use break rather than return, so after the MainPage call they
                    // go on to remove prevPage below.
                    case "SHOW-DBOXCODE":
                        if (Navigation.NavigationStack[Navigation.NavigationStack.Count - 1] is MainPage loginPage)
                        {
                            loginPage.ShowLogin();
                        }
                        break;
                    case "SHOW-DBOXREPORTS":
                        if (Navigation.NavigationStack[Navigation.NavigationStack.Count - 1] is MainPage reportsPage)
                        {
                            reportsPage.ShowReportSelection();
                        }
                        break;
                    case "SHOW-REPORT":
                        if (Navigation.NavigationStack[Navigation.NavigationStack.Count - 1] is MainPage reportPage)
                        {
                            reportPage.ShowReport();
                        }
                        break;
                    // When there are more than two lines, every line after the command word is
                    // joined with a space after each one, so a trailing space remains. With
                    // exactly two lines, retval[1] is used as it is. The dialog is shown with its
                    // own MBOX_O_I_X style.
                    case "MBOX-O-I-X":
                            string antwort;
                            if (retval.Length > 2)
                            {
                                StringBuilder sb1 = new StringBuilder();
                                bool first1 = true;
                                foreach (string s in retval)
                                {
                                    if (first1 == true)
                                    {
                                        first1 = false;
                                        continue;
                                    }
                                    sb1.Append(s + " ");
                                }
                                antwort = await EvaluateMessagebox(MessageboxArt.MBOX_O_I_X, sb1.ToString(), Navigation);
                            }
                            else
                            {
                                antwort = await EvaluateMessagebox(MessageboxArt.MBOX_O_I_X, retval[1], Navigation);
                            }
                            // The dialog's answer is sent back as the next instruction and the
                            // server's reply is evaluated in turn. Unlike the other dialog cases,
                            // this one then breaks, so prevPage is also removed.
                            await SendInstAndEvaluate(antwort, "", Navigation, EvalMode.SendAndGet);
                            break;
                    case "MBOX-O-C":
                        // Each dialog case works the same way: it shows the dialog for retval[1],
                        // sends its answer ("OK", "Y", "R" or "C") in SendAndGet mode, and returns
                        // "" without removing prevPage.
                        await SendInstAndEvaluate(await EvaluateMessagebox(MessageboxArt.MBOX_O_C, retval[1], Navigation), "", Navigation, EvalMode.SendAndGet);
                        return "";
                    case "MBOX-O-I":
                        await SendInstAndEvaluate(await EvaluateMessagebox(MessageboxArt.MBOX_O_I, retval[1], Navigation), "", Navigation, EvalMode.SendAndGet);
                        return "";
                    case "MBOX-O-W":
                        // This server text also sends CLEARPASSWORD before the warning is shown,
                        // when the top page is a MainPage.
                        if (retval[1].Contains("Bediener fehlt im Bedienerstamm"))
                        {
                            if (Navigation.NavigationStack[Navigation.NavigationStack.Count - 1] is MainPage warningPage)
                            {
                                MessagingCenter.Send<MainPage>(warningPage, "CLEARPASSWORD");
                            }
                        }
                        await SendInstAndEvaluate(await EvaluateMessagebox(MessageboxArt.MBOX_O_W, retval[1], Navigation), "", Navigation, EvalMode.SendAndGet);
                        return "";
                    case "MBOX-O-Q":
                        await SendInstAndEvaluate(await EvaluateMessagebox(MessageboxArt.MBOX_O_Q, retval[1], Navigation), "", Navigation, EvalMode.SendAndGet);
                        return "";
                    case "MBOX-YN-C":
                        await SendInstAndEvaluate(await EvaluateMessagebox(MessageboxArt.MBOX_YN_C, retval[1], Navigation), "", Navigation, EvalMode.SendAndGet);
                        return "";
                    case "MBOX-YN-I":
                        await SendInstAndEvaluate(await EvaluateMessagebox(MessageboxArt.MBOX_YN_I, retval[1], Navigation), "", Navigation, EvalMode.SendAndGet);
                        return "";
                    case "MBOX-YN-Q":
                        await SendInstAndEvaluate(await EvaluateMessagebox(MessageboxArt.MBOX_YN_Q, retval[1], Navigation), "", Navigation, EvalMode.SendAndGet);
                        return "";
                    case "MBOX-YN-W":
                        await SendInstAndEvaluate(await EvaluateMessagebox(MessageboxArt.MBOX_YN_W, retval[1], Navigation), "", Navigation, EvalMode.SendAndGet);
                        return "";
                    case "MBOX-RC-W":
                        await SendInstAndEvaluate(await EvaluateMessagebox(MessageboxArt.MBOX_RC_W, retval[1], Navigation), "", Navigation, EvalMode.SendAndGet);
                        return "";
                    case "MBOX-RC-C":
                        await SendInstAndEvaluate(await EvaluateMessagebox(MessageboxArt.MBOX_RC_C, retval[1], Navigation), "", Navigation, EvalMode.SendAndGet);
                        return "";
                    case "MBOX-RC-I":
                        await SendInstAndEvaluate(await EvaluateMessagebox(MessageboxArt.MBOX_RC_I, retval[1], Navigation), "", Navigation, EvalMode.SendAndGet);
                        return "";
                    case "MBOX-RC-Q":
                        await SendInstAndEvaluate(await EvaluateMessagebox(MessageboxArt.MBOX_RC_Q, retval[1], Navigation), "", Navigation, EvalMode.SendAndGet);
                        return "";
                    // Shows the same warning as MBOX-O-W, but without the CLEARPASSWORD check.
                    case "MBOX-O-W-OHNECR":
                        await SendInstAndEvaluate(await EvaluateMessagebox(MessageboxArt.MBOX_O_W, retval[1], Navigation), "", Navigation, EvalMode.SendAndGet);
                        return "";
                    // The loading mask shows retval[1] and stays up until a later HideLoading, for
                    // example the one at the start of EvaluateMessagebox. The 200 ms pause comes
                    // before OK is sent and the reply is evaluated.
                    case "SHOW-DBOXDIV":
                            UserDialogs.Instance.ShowLoading(retval[1], MaskType.Black);
                            await Task.Delay(200);
                            await SendInstAndEvaluate("OK", "", Navigation, EvalMode.SendAndGet);
                            return "";
                    // These two commands only acknowledge with OK and evaluate whatever the server
                    // sends next.
                    case "DEL-DBOXDIV":
                        await SendInstAndEvaluate("OK", "", Navigation, EvalMode.SendAndGet);
                        return "";
                    case "LEERZ":
                        await SendInstAndEvaluate("OK", "", Navigation, EvalMode.SendAndGet);
                        return "";
                    // An unknown command word takes prevPage off the stack, if it is still there.
                    default:
                        if (prevPage != null && Navigation.NavigationStack.Contains(prevPage))
                        {
                            Navigation.RemovePage(prevPage);
                        }
                        break;
                }

                // Reached only by the break cases. The Contains check keeps RemovePage from being
                // called for a page that is no longer on the stack.
                if (prevPage != null && Navigation.NavigationStack.Contains(prevPage))
                {
                    Navigation.RemovePage(prevPage);
                }
                return "";
            }
            catch (Exception ex)
            {
                // The alert names the command word and the exception message. Without a current
                // page, only "ERROR" is returned.
                if (aktPage != null)
                {
                    await aktPage.DisplayAlert("Achtung", "Fehler ist bei Antwort aufgetreten!" + retval[0] + " " + ex.Message, "OK");
                }

                return "ERROR";
            }
        }

        /// <summary>
        /// GZip-compresses a byte array at the Optimal level.
        /// </summary>
        public static byte[] compress(byte[] data)
        {
            using (MemoryStream output = new MemoryStream())
            {
                using (System.IO.Compression.GZipStream gzip = new System.IO.Compression.GZipStream(output, System.IO.Compression.CompressionLevel.Optimal))
                {
                    using (MemoryStream ms = new MemoryStream(data))
                    {
                        ms.CopyTo(gzip);
                    }
                }

                // ToArray is called after the gzip stream has been disposed, because GZipStream
                // writes its last block and trailer on dispose. MemoryStream.ToArray still works
                // once the stream is closed.
                return output.ToArray();
            }
        }

        /// <summary>
        /// Unpacks a text reply frame. A frame of one byte is a status code. Any longer frame
        /// starts with a flag byte; its payload is copied out and Brotli-decoded when the flag is
        /// 1, and returned as is otherwise. The second argument is not read.
        /// </summary>
        public static byte[] decompress(byte[] compressed, bool compressedData)
        {
            // One-byte frames are turned into the words that SendInstAndEvaluate checks: 3 gives
            // LOST-CONNECTION, 1 gives GETDATA and 2 gives RETRY.
            if (compressed.Length == 1)
            {
                if (compressed[0] == 3)
                    return Encoding.GetEncoding(1252).GetBytes("LOST-CONNECTION");

                if (compressed[0] == 1)
                    return Encoding.GetEncoding(1252).GetBytes("GETDATA");

                if (compressed[0] == 2)
                    return Encoding.GetEncoding(1252).GetBytes("RETRY");
            }

            // Drops the first and the last byte of the frame. For example, a 10-byte frame yields
            // 8 bytes, taken from indices 1 to 8.
            byte[] bt1 = new byte[compressed.Length - 2];
            System.Buffer.BlockCopy(compressed, 1, bt1, 0, bt1.Length);

            // A flag of 1 marks a Brotli payload; the stream is decoded fully into a new array.
            if (compressed.Length > 0 && compressed[0] == 1)
            {
                using (MemoryStream ms = new MemoryStream(bt1))
                {
                    using (var bs = new BrotliSharpLib.BrotliStream(ms, System.IO.Compression.CompressionMode.Decompress))
                    {
                        using (MemoryStream ms2 = new MemoryStream())
                        {
                            bs.CopyTo(ms2);

                            ms2.Seek(0, System.IO.SeekOrigin.Begin);

                            return ms2.ToArray();
                        }
                    }
                }
            }
            else
            {
                return bt1;
            }
        }

        /// <summary>
        /// Gunzips file data. A one-byte input is returned unchanged, so the status byte that the
        /// file fetchers test in retval[0] survives. The second argument is not read.
        /// </summary>
        public static byte[] decompressLarge(byte[] compressed, bool compressedData)
        {
            if (compressed.Length > 1)
            {
                using (MemoryStream ms = new MemoryStream(compressed))
                {
                    using (System.IO.Compression.GZipStream bs = new System.IO.Compression.GZipStream(ms, System.IO.Compression.CompressionMode.Decompress))
                    {
                        using (MemoryStream ms2 = new MemoryStream())
                        {
                            bs.CopyTo(ms2);

                            return ms2.ToArray();
                        }
                    }
                }
            }
            else
                return compressed;
        }

        /// <summary>
        /// Fetches a file from the server. A reply longer than one byte is the file. A one-byte answer
        /// of 1 means "not ready": the server is polled every 25 ms until a reply longer than one
        /// byte arrives, for about 120 seconds. Every failure or other answer gives new byte[1],
        /// which holds a single zero byte.
        /// </summary>
        public static byte[] GetBytesFromFileMfServer(string filename)
        {
            try
            {
                // Stays null when the platform is neither Android nor iOS and Eneter is off. The
                // Length check below then throws, and the catch returns new byte[1].
                byte[] retval = null;

                if (staticVariables.IsEneterFramework) // NEUER EneterChannel
                {
                    retval = decompressLarge(cDatenEneterChannel.Instance.GetFileDataStreamMfserver(staticVariables.CommunicationID, filename), false);
                }
                else
                {
                    if (Device.RuntimePlatform == "Android")
                    {
                        retval = decompressLarge(cDatenChannelCloud.Instance.IServiceClient.GetFileDataStreamMfserver(staticVariables.CommunicationID, filename), false);
                    }
                    if (Device.RuntimePlatform == "iOS")
                    {
                        retval = decompressLarge(cDatenChannelCloud.Instance.IServiceClientIos.GetFileDataStreamMfserver(staticVariables.CommunicationID, filename), false);
                    }
                }

                // After decompressLarge, a real file is longer than one byte and is returned in the
                // else branch below.
                if (retval.Length == 1)
                {
                    // A single byte of 1 starts the polling loop; any other single byte returns
                    // new byte[1] at once.
                    if (retval[0] == 1)
                    {
                        DateTime dt = DateTime.Now;
                        while (true)
                        {
                            byte[] bt = null;

                            // Wait blocks the calling thread for the 25 ms between polls.
                            Task.Delay(25).Wait();

                            if (staticVariables.IsEneterFramework) // NEUER EneterChannel
                            {
                                bt = cDatenEneterChannel.Instance.GetBytes(staticVariables.CommunicationID);
                            }
                            else
                            {
                                if (Device.RuntimePlatform == "Android")
                                {
                                    bt = cDatenChannelCloud.Instance.IServiceClient.GetBytes(staticVariables.CommunicationID);
                                }
                                if (Device.RuntimePlatform == "iOS")
                                {
                                    bt = cDatenChannelCloud.Instance.IServiceClientIos.GetBytes(staticVariables.CommunicationID);
                                }
                            }

                            // A single-byte poll reply means the file is still not ready, so the
                            // loop goes on; a longer reply is gunzipped and returned.
                            if (bt.Length > 1)
                            {
                                return decompressLarge(bt, false);
                            }

                            // The 120 seconds count from the moment the first reply arrived, not
                            // from the start of the request.
                            if ((DateTime.Now - dt).TotalSeconds > 120)
                            {
                                return new byte[1];
                            }
                        }
                    }
                    else
                    {
                        return new byte[1];
                    }
                }
                else
                {
                    return retval;
                }
            }
            catch(Exception )
            {
                return new byte[1];
            }
        }

        /// <summary>
        /// Same protocol as GetBytesFromFileMfServer, but always over the Android service client.
        /// Here too polling gives up after about 120 seconds and returns new byte[1].
        /// </summary>
        public static byte[] GetBytesFromFile(string filename)
        {
            // There is no try/catch here, so exceptions from the service client reach the caller.
            byte[] retval = decompressLarge(cDatenChannelCloud.Instance.IServiceClient.GetFileDataStream(staticVariables.CommunicationID, filename), false);
        
            if (retval.Length == 1)
            {
                if (retval[0] == 1)
                {
                    DateTime dt = DateTime.Now;
                    // The loop has no pause between polls, and it polls GetBytesFromUpdate rather
                    // than GetBytes.
                    while (true)
                    {
                        byte[] bt = cDatenChannelCloud.Instance.IServiceClient.GetBytesFromUpdate(staticVariables.CommunicationID);

                        if (bt.Length > 1)
                        {
                            return decompressLarge(bt, false);
                        }

                        if ((DateTime.Now - dt).TotalSeconds > 120)
                        {
                            return new byte[1];
                        }
                    }
                }
                else
                {
                    return new byte[1];
                }
            }
            else
            {
                return retval;
            }
        }

        /// <summary>
        /// Returns the first byte of the server's answer when it is 1, 2 or 3, and -1 for any other
        /// value or on an exception. With Eneter, a refused or missing connection resets the client
        /// and returns 3, whatever the answer held.
        /// </summary>
        public static int CheckCloudServerConnection(string id)
        {
            try
            {
                // Starts as one zero byte, so on a platform other than Android or iOS without
                // Eneter the result is -1.
                byte[] bt = new byte[1];

                if (staticVariables.IsEneterFramework)
                {
                    bt = cDatenEneterChannel.Instance.CheckCloudServerConnection(id);

                    // The connection state is read after the call, so a failed check is still seen
                    // here even when it returned data.
                    if (cDatenEneterChannel.Instance.GetConnectionState() == EneterConnectionState.ConnectionRefused ||
                        cDatenEneterChannel.Instance.GetConnectionState() == EneterConnectionState.NotConnected)
                    {
                        cDatenEneterChannel.Instance.ResetEneterClient();

                        return 3;
                    }
                }
                else
                {
                    if (Device.RuntimePlatform == "Android")
                    {
                        bt = cDatenChannelCloud.Instance.IServiceClient.CheckCloudServerConnection(id);
                    }
                    if (Device.RuntimePlatform == "iOS")
                    {
                        bt = cDatenChannelCloud.Instance.IServiceClientIos.CheckCloudServerConnection(id);
                    }
                }

                // For example, an answer of {2, ...} gives 2, and {0} gives -1.
                if (bt[0] == 1)
                    return 1;
                if (bt[0] == 2)
                    return 2;
                if (bt[0] == 3)
                    return 3;

                return -1;
            }
            catch (Exception)
            {
                return -1;
            }
        }

        /// <summary>
        /// Only OnlyGet takes its own branch in SendInstAndEvaluate. GetLastInstruction is handled
        /// like SendAndGet in the code shown.
        /// </summary>
        public enum EvalMode
        {
            SendAndGet = 0,
            OnlyGet = 1,
            GetLastInstruction = 2
        }

        /// <summary>
        /// Sends text and text2 to the server, or with OnlyGet just fetches the waiting reply. It
        /// then waits out GETDATA and returns status words directly. Otherwise the reply is split
        /// into instruction blocks that are run through EvaluateCommands. The result is that
        /// method's answer for a single block, "NOFILE" after several blocks, or
        /// "TIMEOUT-CONNECTION" on any exception.
        /// </summary>
        public static async Task<string> SendInstAndEvaluate(string text, string text2, INavigation Navigation, EvalMode mode)
        {
            // Passed as the second argument of decompress, which does not read it.
            bool decompressing = false;

            string text2Send = text2;
            // A non-empty second text gets a trailing separator: "ABC" is sent as "ABC|", while ""
            // is sent unchanged.
            if (text2Send.Length > 0)
                text2Send = text2Send + "|";

            string[] retval = null;

            try
            {
                // Writes a blank line that separates exchanges in the log.
                cHelp.WriteLogFile("                                                                                                       ");

                // OnlyGet sends nothing: it fetches the stream that is waiting for this
                // CommunicationID and WS.
                if (mode == EvalMode.OnlyGet)
                {
                    cHelp.WriteLogFile("********************* 1.SendInstEvaluate - OnlyGet " + text + " " + text2 + " ********************************");
                    if (staticVariables.IsEneterFramework) // NEUER EneterChannel
                    {
                        // Every branch uses the same pipeline: decompress, decode as Windows-1252,
                        // then split on CRLF with empty lines dropped. For example,
                        // "MBOX-O-I\r\nHallo\r\n" becomes {"MBOX-O-I", "Hallo"}.
                        retval = Encoding.GetEncoding(1252).GetString
                               (decompress(cDatenEneterChannel.Instance.GetOnlyFileDataStream(staticVariables.CommunicationID, staticVariables.WS),
                               decompressing)).Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                    }
                    else
                    {
                        if (Device.RuntimePlatform == "Android")
                        {
                            retval = Encoding.GetEncoding(1252).GetString
                                   (decompress(cDatenChannelCloud.Instance.IServiceClient.GetOnlyFileDataStream(staticVariables.CommunicationID, staticVariables.WS),
                                   decompressing)).Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                        }
                        if (Device.RuntimePlatform == "iOS")
                        {
                            retval = Encoding.GetEncoding(1252).GetString
                                   (decompress(cDatenChannelCloud.Instance.IServiceClientIos.GetOnlyFileDataStream(staticVariables.CommunicationID, staticVariables.WS),
                                   decompressing)).Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                        }
                    }
                }
                else
                {
                    cHelp.WriteLogFile("************************ 1.SendInstEvaluate - SendAndGet " + text + " " + text2 + " *********************************");
                    // SendAndGet sends text and the separated text2; the list argument is null in
                    // this overload.
                    if (staticVariables.IsEneterFramework) // NEUER EneterChannel
                    {
                        retval = Encoding.GetEncoding(1252).GetString
                               (decompress(cDatenEneterChannel.Instance.GetData(staticVariables.CommunicationID, staticVariables.WS, text, text2Send, null),
                               decompressing)).Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                    }
                    else
                    {
                        if (Device.RuntimePlatform == "Android")
                        {
                            retval = Encoding.GetEncoding(1252).GetString
                                   (decompress(cDatenChannelCloud.Instance.IServiceClient.GetData(staticVariables.CommunicationID, staticVariables.WS, text, text2Send, null),
                                   decompressing)).Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                        }
                        if (Device.RuntimePlatform == "iOS")
                        {
                            retval = Encoding.GetEncoding(1252).GetString
                                   (decompress(cDatenChannelCloud.Instance.IServiceClientIos.GetData(staticVariables.CommunicationID, staticVariables.WS, text, text2Send, null),
                                   decompressing)).Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                        }
                    }
                }

                // retval[0] throws here when the reply had no lines, or when no branch above
                // matched the platform. The catch then returns "TIMEOUT-CONNECTION".
                cHelp.WriteLogFile("2. Retval = " + retval[0] + " -> " + text + " " + text2);

                // "GETDATA" means the answer is not ready yet. The server is polled every 10 ms
                // until a frame other than "RETRY" arrives. That frame then takes the place of the
                // first reply; after about 120 seconds of "RETRY" the reply is "TIMEOUT".
                if (retval[0] == "GETDATA")
                {
                    DateTime dt = DateTime.Now;

                    while (true)
                    {
                        cHelp.WriteLogFile("3. GetBytes");

                        // The pause is awaited, so unlike the file fetchers this loop does not
                        // block the thread between polls.
                        await Task.Delay(10);

                        if (staticVariables.IsEneterFramework) // NEUER EneterChannel
                        {
                            retval = Encoding.GetEncoding(1252).GetString(decompress(cDatenEneterChannel.Instance.GetBytes(staticVariables.CommunicationID), 
                                decompressing)).Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                        }
                        else
                        {
                            if (Device.RuntimePlatform == "Android")
                            {
                                cHelp.WriteLogFile("3.1. GetBytes - Android");
                                retval = Encoding.GetEncoding(1252).GetString(decompress(cDatenChannelCloud.Instance.IServiceClient.GetBytes(staticVariables.CommunicationID),
                                  decompressing)).Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                                cHelp.WriteLogFile("3.2. GetBytes - Android");
                            }
                            if (Device.RuntimePlatform == "iOS")
                            {
                                retval = Encoding.GetEncoding(1252).GetString(decompress(cDatenChannelCloud.Instance.IServiceClientIos.GetBytes(staticVariables.CommunicationID),
                                  decompressing)).Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                            }
                        }

                        cHelp.WriteLogFile("4. GetBytes -> Retval " + retval[0]);


                        if (retval[0] != "RETRY")
                        {
                            break;
                        }

                        if ((DateTime.Now - dt).TotalSeconds > 120)
                        {
                            retval = new string[] { "TIMEOUT" };
                            break;
                        }
                    }
                }

                cHelp.WriteLogFile("********* 5. Retval after GetData " + retval[0] + " *******************************");
                cHelp.WriteLogFile("                                                                                                       ");

                // TIMEOUT comes from the polling loop above or straight from the server. It shows
                // an alert when a page is known and is returned without evaluating anything.
                if (retval[0] == "TIMEOUT")
                {
                    if (aktPage != null)
                    {
                        await aktPage.DisplayAlert("Achtung", "Server ist nicht errreichbar!", "OK");
                    }
                    return "TIMEOUT";
                }

                // These status words go back to the caller unchanged; no command is run for them.
                if (retval[0] == "NOFILE")
                    return retval[0];

                if (retval[0] == "OK-ID")
                    return retval[0];

                if (retval[0] == "AVAILABLE-INST")
                    return retval[0];

                if (retval[0] == "NOAVAILABLE-INST")
                    return retval[0];

                if (retval[0] == "ISRUNNING")
                    return retval[0];

                if (retval[0] == "NOTRUNNING")
                    return retval[0];

                if (retval[0] == "NO-UPDATE-AVAILABLE")
                    return retval[0];

                if (retval[0] == "TIMEOUT-CONNECTION")
                    return retval[0];

                if (retval[0] == "UPDATE-AVAILABLE")
                    return retval[0];


                // Splits the lines into blocks at each "NEWINST" line, which is itself dropped.
                // For example, {"MBOX-O-I", "Hallo", "NEWINST", "SHOW-REPORT"} gives {"MBOX-O-I",
                // "Hallo"} and {"SHOW-REPORT"}.
                List<List<string>> bloecke = new List<List<string>>();

                List<string> aktBlock = new List<string>();

                foreach (string s in retval)
                {
                    if (s == "NEWINST")
                    {
                        bloecke.Add(aktBlock);
                        aktBlock = new List<string>();
                    }
                    else
                    {
                        aktBlock.Add(s);
                    }
                }
                // The lines after the last NEWINST form the final block and are added even when
                // there are none.
                bloecke.Add(aktBlock);

                // With several blocks, each one is run in order and awaited before the next
                // starts. Only the last block is passed returnImmediately = false. In this branch
                // the method falls through to return "NOFILE" rather than the result of any block.
                if (bloecke.Count > 1)
                {
                    int i = 0; 
                    int anzahlBloecke = bloecke.Count;
                    foreach (List<string> block in bloecke)
                    {
                        i++;
                        if (i == anzahlBloecke)
                            await EvaluateCommands(block.ToArray(), Navigation,false);
                        else
                            await EvaluateCommands(block.ToArray(), Navigation,true);
                    }
                }
                else
                {
                    // With a single block, its result is returned, so words like STARTAPP or
                    // RESTART-OK reach the caller.
                    return await EvaluateCommands(bloecke[0].ToArray(), Navigation,false);
                }
            }
            catch (Exception ex)
            {
                // Any failure while sending, decoding, polling or evaluating is reported as
                // "TIMEOUT-CONNECTION".
                return "TIMEOUT-CONNECTION";
            }
           return "NOFILE";
        }

        /// <summary>
        /// Sends text with a list of extra values and evaluates the reply as blocks. Both modes use
        /// the Android service client only, and there is no GETDATA polling and no status-word
        /// check before the blocks are run.
        /// </summary>
        public static async Task<string> SendInstAndEvaluate(string text, List<string> list, INavigation Navigation, EvalMode mode)
        {
            bool decompressing = false;


            string[] retval = null;

            try
            {
                if (mode == EvalMode.OnlyGet)
                {
                    retval = Encoding.GetEncoding(1252).GetString
                           (decompress(cDatenChannelCloud.Instance.IServiceClient.GetOnlyFileDataStream(staticVariables.CommunicationID, staticVariables.WS),
                           decompressing)).Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                }
                else
                {
                    // The list goes to the server as an array, and the second text is always
                    // empty.
                    retval = Encoding.GetEncoding(1252).GetString
                           (decompress(cDatenChannelCloud.Instance.IServiceClient.GetData(staticVariables.CommunicationID, staticVariables.WS, text, string.Empty,list.ToArray()),
                           decompressing)).Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                }

                

                // The blocks are split at NEWINST and run just as in the other overload. Since no
                // status words are filtered out first, a reply such as NOFILE goes into
                // EvaluateCommands as a command.
                List<List<string>> bloecke = new List<List<string>>();

                List<string> aktBlock = new List<string>();

                foreach (string s in retval)
                {
                    if (s == "NEWINST")
                    {
                        bloecke.Add(aktBlock);
                        aktBlock = new List<string>();
                    }
                    else
                    {
                        aktBlock.Add(s);
                    }
                }
                bloecke.Add(aktBlock);

                if (bloecke.Count > 1)
                {
                    int i = 0;
                    int anzahlBloecke = bloecke.Count;
                    foreach (List<string> block in bloecke)
                    {
                        i++;
                        if (i == anzahlBloecke)
                            await EvaluateCommands(block.ToArray(), Navigation, false);
                        else
                            await EvaluateCommands(block.ToArray(), Navigation, true);
                    }
                }
                else
                {
                    // A single block returns its result from inside the try, so the checks below
                    // run only after several blocks.
                    return await EvaluateCommands(bloecke[0].ToArray(), Navigation, false);
                }
            }
            catch (Exception)
            {
                // Any failure while sending, decoding or evaluating is reported as
                // "TIMEOUT-CONNECTION".
                return "TIMEOUT-CONNECTION";
            }

            // Here retval[0] is the first line of the first block. When it is TIMEOUT, an alert is
            // shown if a page is known and "TIMEOUT" is returned; every other case ends with
            // "NOFILE".
            if (retval[0] == "TIMEOUT")
            {
                if (aktPage != null)
                {
                    await aktPage.DisplayAlert("Achtung", "Server ist nicht errreichbar!", "OK");
                }
                return "TIMEOUT";
            }

            if (retval[0] == "NOFILE")
                return retval[0];

            return "NOFILE";
        }
    }
}
