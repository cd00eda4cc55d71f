/*
 * Static helpers used across the app: a trace log that is off unless a flag is set, the Android
 * in-app update flow, and conversions between display text and fixed-width numeric strings. The
 * update flow saves the package bytes in the external cache directory and writes the running build
 * to update.txt as "UPDATE|<build>". It then starts the system package installer and ends the
 * process, and ReadUpdateFile compares that recorded build with the running one on the next start.
 * Most amount helpers share one convention: a value in hundredths is a plain integer string, so
 * 1234 stands for 12.34.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Xamarin.Forms;
using Acr.UserDialogs;
using System.Text;
using Android.Net;
using Android.App;
using Android.Content;

namespace MobileKasseReports.Classes
{
    class cHelp
    {
        /// <summary>
        /// Logging is off by default; WriteLogFile does nothing until something sets this to true.
        /// </summary>
        public static bool WriteLogFileOnDevice = false;

        public static string GetSerialNumber()
        {
            return global::Android.OS.Build.Serial;
        }

        /// <summary>
        /// Appends one line, "HH:mm:ss.fff message", to MrTraceLog.log in the external cache
        /// directory. Any exception, such as a missing dependency service or an I/O error, is
        /// swallowed, so logging never breaks the caller.
        /// </summary>
        public static void WriteLogFile(string message)
        {
            try
            {
                if (WriteLogFileOnDevice == false)
                {
                    return;
                }

                IPlatformPathInfo pathInfo = DependencyService.Get<IPlatformPathInfo>();
                string path = pathInfo.GetExternalCacheDir();
                string path2 = path + "/MrTraceLog.log";

                File.AppendAllText(path2, DateTime.Now.ToString("HH:mm:ss.fff") + " " + message + Environment.NewLine);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Fetches the package bytes through clsEvaluateInstructions.GetBytesFromFile and saves
        /// them under the fixed package file name in the external cache directory, overwriting any
        /// earlier file. Returns the full path, or an empty string when no bytes came back.
        /// </summary>
        public static string GetUpdateStream(string ws)
        {
            string filename = "com.PELRIVEX_X3000.MobileReports.apk";
            IPlatformPathInfo pathInfo = DependencyService.Get<IPlatformPathInfo>();
            string path = pathInfo.GetExternalCacheDir();
            string path2 = path + "/" + filename;

            byte[] bytes = clsEvaluateInstructions.GetBytesFromFile(filename);
            if (bytes != null)
            {
                File.WriteAllBytes(path2, bytes);
                return path2;
            }
            return string.Empty;
        }

        /// <summary>
        /// Android only: downloads the package with GetUpdateStream, keeps its path in
        /// staticVariables.UpdateFilename for CloseAndUpdateApplication, then sends the UPDATE-MR
        /// instruction. Returns false only when the download yields no file; on other platforms it
        /// returns true without doing anything.
        /// </summary>
        public static async Task<bool> UpdateMobileKasse(Xamarin.Forms.INavigation navigation)
        {
            if (Device.RuntimePlatform == "Android")
            {
                UserDialogs.Instance.ShowLoading("Update verfügbar! Lade Update...(ca. 1 Minute)", MaskType.Black);
                // The delay lets the loading overlay show before GetUpdateStream runs
                // synchronously on this thread.
                await Task.Delay(1000);

                staticVariables.UpdateFilename = GetUpdateStream(staticVariables.WS);

                if (string.IsNullOrEmpty(staticVariables.UpdateFilename))
                {
                    UserDialogs.Instance.HideLoading();
                    return false;
                }

                await clsEvaluateInstructions.SendInstAndEvaluate("UPDATE-MR", "", navigation, clsEvaluateInstructions.EvalMode.SendAndGet);

                UserDialogs.Instance.HideLoading();

            }
            return true;
        }

        /// <summary>
        /// Checks the marker written by the update flow and returns a code: 0 for no marker, 1 when
        /// the marker build is higher than the running build (marker kept), 2 when it is lower and
        /// 3 when equal (marker deleted in both). Example: marker "UPDATE|41" with running build 42
        /// gives 2. A marker without "|" or with a non-numeric build throws out of this method.
        /// </summary>
        public static int ReadUpdateFile()
        {
            IPlatformPathInfo pathInfo = DependencyService.Get<IPlatformPathInfo>();
            string path = pathInfo.GetExternalCacheDir();
            string path2 = path + "/update.txt";

            decimal build = Xamarin.Forms.DependencyService.Get<MobileKasseReports.Classes.IAppVersion>().GetBuild();

            if (File.Exists(path2))
            {
                string[] data = cHelp.SplittData(File.ReadAllText(path2));
                // data[1] is the build that was running when the marker was written; the int
                // converts to decimal for the comparison.
                if (int.Parse(data[1]) < build)
                {
                    File.Delete(path2);
                    return 2;
                }
                if (int.Parse(data[1]) == build)
                {
                    File.Delete(path2);
                    return 3;
                }
                else if (int.Parse(data[1]) > build)
                {
                    return 1;
                }
            }
            return 0;
        }

        /// <summary>
        /// Being async void, callers cannot await it or see its exceptions. On Android, if the file
        /// saved by UpdateMobileKasse exists, it writes the update marker, shows a toast and starts
        /// the installer for that file. Whether or not the file exists, the process then exits with
        /// code 1.
        /// </summary>
        public static async void CloseAndUpdateApplication()
        {
            if (Device.RuntimePlatform == "Android")
            {
                if (File.Exists(staticVariables.UpdateFilename))
                {
                    UserDialogs.Instance.HideLoading();

                    IPlatformPathInfo pathInfo = DependencyService.Get<IPlatformPathInfo>();
                    string path = pathInfo.GetExternalCacheDir();
                    string path2 = path + "/update.txt";

                    decimal build = Xamarin.Forms.DependencyService.Get<MobileKasseReports.Classes.IAppVersion>().GetBuild();

                    // The marker holds the build being replaced, so ReadUpdateFile after a restart
                    // can tell whether the install happened.
                    string message = "UPDATE|" + build;
                    File.WriteAllText(path2, message);

                    ToastConfig tos = new ToastConfig("Update wurde erfolgreich übertragen! Bitte auf Installieren drücken, wenn diese Meldung kommt!");
                    tos.Duration = new TimeSpan(0, 0, 2);
                    UserDialogs.Instance.Toast(tos);

                    await Task.Delay(1000);

                    if (global::Android.OS.Build.VERSION.SdkInt >= global::Android.OS.BuildVersionCodes.N)
                    {
                        global::Android.Net.Uri contentUri = Android.Support.V4.Content.FileProvider.GetUriForFile(Android.App.Application.Context, "com.PELRIVEX_X3000.MobileKasse.fileprovider", new Java.IO.File(staticVariables.UpdateFilename));
                        Intent install = new Intent(Intent.ActionView);
                        install.SetDataAndType(contentUri, "application/vnd.android.package-archive");
                        install.SetFlags(ActivityFlags.NewTask | ActivityFlags.GrantReadUriPermission);
                        Android.App.Application.Context.StartActivity(install);
                            
                        // Waits before exiting so the installer activity can start from this
                        // process.
                        await Task.Delay(2000);

                    }
                    else
                    {
                        Intent apkIntent = new Intent(Intent.ActionView);
                        apkIntent.SetDataAndType(global::Android.Net.Uri.FromFile(new Java.IO.File(staticVariables.UpdateFilename)), "application/vnd.android.package-archive");
                        apkIntent.SetFlags(ActivityFlags.NewTask);

                        Android.App.Application.Context.StartActivity(apkIntent);
                    }
                }
                System.Environment.Exit(1);
            }
        }

        /// <summary>
        /// Full self-update on Android. It sends CHECK-UPDATE-MR and returns false on
        /// NO-UPDATE-AVAILABLE or TIMEOUT-CONNECTION; any other reply counts as an available
        /// update. It then downloads the package, writes the update marker, sends
        /// WRITE-UPDATEFILE-MR with the version string, launches the installer and kills the
        /// process, so on success it never returns.
        /// </summary>
        public static async Task<bool> UpdateSoftware(Xamarin.Forms.INavigation navigation)
        {
            if (Device.RuntimePlatform == "Android")
            {
                string evalRet = await clsEvaluateInstructions.SendInstAndEvaluate("CHECK-UPDATE-MR", "", navigation, clsEvaluateInstructions.EvalMode.SendAndGet);
                if (evalRet == "NO-UPDATE-AVAILABLE")
                {
                    return false;
                }
                else if (evalRet == "TIMEOUT-CONNECTION")
                {
                    return false;
                }
                UserDialogs.Instance.ShowLoading("Update verfügbar! Lade Update...(ca. 1 Minute)", MaskType.Black);
                await Task.Delay(1000);

                string versionstring = "Mobile Reports";

                string updateFile = GetUpdateStream(staticVariables.WS);

                // With no package bytes, the overlay is hidden and false returned before any
                // marker is written.
                if (string.IsNullOrEmpty(updateFile))
                {
                    UserDialogs.Instance.HideLoading();
                    return false;
                }

                IPlatformPathInfo pathInfo = DependencyService.Get<IPlatformPathInfo>();
                string path = pathInfo.GetExternalCacheDir();
                string path2 = path + "/update.txt";

                decimal build = Xamarin.Forms.DependencyService.Get<MobileKasseReports.Classes.IAppVersion>().GetBuild();

                string message = "UPDATE|" + build;
                // The marker is written before the file check below, so it exists even if the
                // installer is never started.
                File.WriteAllText(path2, message);

                ToastConfig tos = new ToastConfig("Update wurde erfolgreich übertragen! Bitte auf Installieren drücken, wenn diese Meldung kommt!");
                tos.Duration = new TimeSpan(0, 0, 2);
                UserDialogs.Instance.Toast(tos);

                await Task.Delay(1000);

                // The installer starts only when the package file is on disk; otherwise the method
                // falls through, hides the overlay and returns true.
                if (File.Exists(updateFile))
                {
                    await clsEvaluateInstructions.SendInstAndEvaluate("WRITE-UPDATEFILE-MR", versionstring, navigation, clsEvaluateInstructions.EvalMode.SendAndGet);

                    // Create intent for installation
                    Intent apkIntent1 = new Intent(Intent.ActionView);
                    // From Android 7 on, the file goes to the installer through the file provider.
                    global::Android.Net.Uri apkUri = global::Android.OS.Build.VERSION.SdkInt >= global::Android.OS.BuildVersionCodes.N
                        ? Android.Support.V4.Content.FileProvider.GetUriForFile(Android.App.Application.Context, "com.PELRIVEX_X3000.MobileKasse.fileprovider", new Java.IO.File(updateFile))
                        : global::Android.Net.Uri.FromFile(new Java.IO.File(updateFile));
                    apkIntent1.SetDataAndType(apkUri, "application/vnd.android.package-archive");
                    // GrantReadUriPermission lets the installer read the FileProvider content URI
                    // used from Android 7 on.
                    apkIntent1.SetFlags(ActivityFlags.NewTask | ActivityFlags.GrantReadUriPermission);
                    Xamarin.Forms.Forms.Context.StartActivity(apkIntent1);

                    // Close Application to install
                    var application = DependencyService.Get<ICloseApplication>();
                    // The ICloseApplication dependency is optional; when none is registered the
                    // process is still killed directly below.
                    if (application != null)
                    {
                        application.closeApplication(); // will close the application.
                    }
                    // Killing the process and then exiting ensure nothing after the installer
                    // launch keeps running in this process.
                    global::Android.OS.Process.KillProcess(global::Android.OS.Process.MyPid());
                    System.Environment.Exit(1);
                }

                UserDialogs.Instance.HideLoading();

            }
            return true;
        }

        /// <summary>
        /// Treats s as hundredths and returns two decimals: "1234" gives "12.34". Parsing and
        /// formatting use the current culture, so the separator may be a comma. Unparsable or null
        /// input returns "0".
        /// </summary>
        public static string ConvDoubleToString2(string s)
        {
            try
            {
                double d = Math.Round(double.Parse(s) / 100, 2);
                return string.Format("{0:F2}", d);
            }
            catch (Exception)
            {
                return "0";
            }
        }

        /// <summary>
        /// Lowercase hex, two characters per byte: {0x0A, 0xFF} gives "0aff". Null input throws.
        /// </summary>
        public static string ByteArrayToString(byte[] ba)
        {
            StringBuilder hex = new StringBuilder(ba.Length * 2);
            foreach (byte b in ba)
                hex.AppendFormat("{0:x2}", b);
            return hex.ToString();
        }

        /// <summary>
        /// Reverse of the hundredths convention at 16 digits: "12.34" becomes 1234 and then
        /// "0000000000001234". Unparsable text gives all zeros. A negative value gets a leading
        /// minus from D16, making the result 17 characters.
        /// </summary>
        public static string ConvStringToString16Stellen(string s)
        {
            try
            {
                decimal d;
                long l = 0;
                if (decimal.TryParse(s, out d))
                {
                    // Math.Round on decimal rounds half to even: "0.125" becomes 12.5 and then 12,
                    // while "0.135" gives 14.
                    l = (long)(Math.Round(d * 100));
                }
                else
                {
                    l = 0;
                }
                return string.Format("{0:D16}", l);
            }
            catch (Exception)
            {
                return string.Format("{0:D16}", 0);
            }
        }

        /// <summary>
        /// Counts whole units, not hundredths, padded to 12 digits; the cast truncates toward zero,
        /// so "12.99" gives "000000000012".
        /// </summary>
        public static string ConvStringToString12Stellen(string s)
        {
            try
            {
                decimal d;
                long l = 0;
                if (decimal.TryParse(s, out d))
                {
                    l = (long)(d);
                }
                else
                {
                    l = 0;
                }
                return string.Format("{0:D12}", l);
            }
            catch (Exception)
            {
                return string.Format("{0:D12}", 0);
            }
        }

        /// <summary>
        /// Hundredths padded to 7 digits: "5" gives "0000500". Values from 21474836.48 up overflow
        /// the int cast and throw OverflowException, which the catch turns into "0000000".
        /// </summary>
        public static string ConvStringToDoubleString(string text)
        {
            try
            {
                decimal d;
                int n;
                if (decimal.TryParse(text, out d))
                {
                    n = (int)Math.Round(d * 100);
                }
                else
                {
                    n = 0;
                }
                return string.Format("{0:D7}", n);
            }
            catch (Exception)
            {
                return string.Format("{0:D7}", 0);
            }
        }

        /// <summary>
        /// Works like ConvStringToDoubleString but splits the sign off: "-3.5" gives "-|0000350"
        /// and "2" gives "+|0000200". Unparsable text gives "+|0000000".
        /// </summary>
        public static string ConvStringToDoubleStringChipValue7(string text)
        {
            decimal d;
            int n;
            string vorzeichen = "+";

            try
            {
                if (decimal.TryParse(text, out d))
                {
                    n = (int)Math.Round(d * 100);
                    if (n >= 0)
                    {
                        vorzeichen = "+";
                    }
                    else
                    {
                        vorzeichen = "-";
                        // The magnitude is padded rather than the signed value, so the digit field
                        // keeps its width of 7.
                        n *= -1;
                    }
                }
                else
                {
                    n = 0;
                }
                return vorzeichen + "|" + string.Format("{0:D7}", n);
            }
            catch (Exception)
            {
                return vorzeichen + "|" + string.Format("{0:D7}", 0);
            }
        }

        /// <summary>
        /// Nine-digit variant of ConvStringToDoubleStringChipValue7, still bound by the int range.
        /// An overflow throws at the cast, before the sign is set, so it gives "+|000000000" even
        /// for negative input.
        /// </summary>
        public static string ConvStringToDoubleStringChipValue9(string text)
        {
            decimal d;
            int n;
            string vorzeichen = "+";

            try
            {
                if (decimal.TryParse(text, out d))
                {
                    n = (int)Math.Round(d * 100);
                    if (n >= 0)
                    {
                        vorzeichen = "+";
                    }
                    else
                    {
                        vorzeichen = "-";
                        n *= -1;
                    }
                }
                else
                {
                    n = 0;
                }
                return vorzeichen + "|" + string.Format("{0:D9}", n);
            }
            catch (Exception)
            {
                return vorzeichen + "|" + string.Format("{0:D9}", 0);
            }
        }

        /// <summary>
        /// Reads the first six characters as two-digit year, month and day, with the year taken as
        /// 2000 + YY, so "99" means 2099. Short, non-numeric or impossible dates fall back to
        /// DateTime.Now, time of day included.
        /// </summary>
        public static DateTime GetDateFromStringYYMMTT(string data)
        {
            try
            {
                Int32 year = Int32.Parse(data.Substring(0, 2)) + 2000;
                Int32 month = Int32.Parse(data.Substring(2, 2));
                Int32 day = Int32.Parse(data.Substring(4, 2));

                return new DateTime(year, month, day);
            }
            catch
            {
                return DateTime.Now;
            }
        }

        /// <summary>
        /// Returns the sign of an integer string as "+" or "-". Zero, and anything not parsable as
        /// an Int32 (including "-1.5"), give "+".
        /// </summary>
        public static string GetVorz(string text)
        {
            Int32 n = 0;
            if (Int32.TryParse(text, out n))
            {
                if (n>=0)
                {
                    return "+";
                }
                return "-";
            }
            return "+";
        }

        public static String FormatDouble2(double d)
        {
            return string.Format("{0:F2}", d);
        }

        /// <summary>
        /// Treats s as hundredths and shows two decimals only when the last two digits are
        /// non-zero: "1250" gives "12.50", "1200" gives "12". Input shorter than two characters or
        /// non-numeric returns an empty string.
        /// </summary>
        public static String GetFormatedRabatt(string s)
        {
            try
            {
                string s2 = s.Substring(s.Length - 2);
                double d = Math.Round(double.Parse(s) / 100, 2);
                if (int.Parse(s2) > 0)
                {
                    return FormatDouble2(d);
                }
                else
                {
                    return d.ToString();
                }
            }
            catch (Exception)
            {
                return String.Empty;
            }
        }

        /// <summary>
        /// Splits pipe-separated fields, such as the update marker; empty fields are kept.
        /// </summary>
        public static string[] SplittData(string data)
        {
            return data.Split(new char[] { '|' });
        }

        public static string[] SplittDataSemikolon(string data)
        {
            return data.Split(new char[] { ';' });
        }

        /// <summary>
        /// Turns long hundredths into two-decimal text: 1234 gives "12.34" and -5 gives "-0.05".
        /// </summary>
        public static string GetStringFromLong(long data)
        {
            double n = Math.Round(data / 100.0d, 2);
            return string.Format("{0:F2}", n);
        }

        /// <summary>
        /// String version of the hundredths conversion. Surrounding spaces are trimmed, but null or
        /// non-numeric text throws instead of falling back.
        /// </summary>
        public static string GetStringFromBetrag(string data)
        {
            double n = Math.Round(double.Parse(data.Trim()) / 100.0d, 2);
            return string.Format("{0:F2}", n);
        }

        /// <summary>
        /// Reads a rate with six implied decimals: "1500000" gives "1.500000".
        /// </summary>
        public static string GetStringFromKurs(string data)
        {
            double n = Math.Round(double.Parse(data.Trim()) / 1000000.0d, 6);
            return string.Format("{0:F6}", n);
        }

        /// <summary>
        /// Applies the sign from a separate field, such as the one the ChipValue helpers produce:
        /// ("0000350", "-") gives "-3.50". Any vorz other than "-" leaves the parsed sign
        /// unchanged.
        /// </summary>
        public static string GetStringFromBetrag(string data,string vorz)
        {
            double n = Math.Round(double.Parse(data.Trim()) / 100.0d, 2);
            if (vorz == "-")
            {
                n *= -1;
            }
            return string.Format("{0:F2}", n);
        }

        /// <summary>
        /// Uses the same scaling as GetStringFromBetrag but returns the rounded number itself.
        /// </summary>
        public static double GetDoubleFromString(string data)
        {
            double n = Math.Round(double.Parse(data.Trim()) / 100.0d, 2);
            return n;
        }

        /// <summary>
        /// Zero and unparsable text both give an empty string, so a zero shows as a blank field.
        /// Leading zeros are dropped: "007" gives "7".
        /// </summary>
        public static string GetStringFromInt(string text)
        {
            int n = 0;
            if (int.TryParse(text, out n))
            {
                if (n == 0)
                {
                    return String.Empty;
                }
                else
                {
                    return n.ToString();
                }
            }
            else
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Long counterpart of GetStringFromInt, with the same blank-for-zero rule.
        /// </summary>
        public static string GetStringFromLong(string text)
        {
            long n = 0;
            if (long.TryParse(text, out n))
            {
                if (n == 0)
                {
                    return String.Empty;
                }
                else
                {
                    return n.ToString();
                }
            }
            else
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Pads to four digits; null, empty or non-numeric input gives "0000". Longer values are
        /// not cut: "12345" stays "12345".
        /// </summary>
        public static string GetBedienerFormated4Digits(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return "0000";
            }
            Int32 n = 0;
            if (int.TryParse(text, out n))
            {
                return string.Format("{0:D4}", n);
            }
            else
            {
                return string.Format("{0:D4}", 0);
            }
        }

        /// <summary>
        /// Treats data as hundredths: "1200" gives "12" and "1205" gives "12.05". Zero, negative,
        /// shorter than two characters or non-numeric input gives an empty string.
        /// </summary>
        public static string GetTischNummerFromString(string data)
        {
            try
            {
                Boolean hatNachkommastellen = false;
                long i = long.Parse(data.Substring(data.Length - 2, 2));
                if (i > 0)
                {
                    hatNachkommastellen = true;
                }
                else
                {
                    hatNachkommastellen = false;
                }
                double n = Math.Round(double.Parse(data.Trim()) / 100.0d, 2);
                if (n > 0)
                {
                    if (hatNachkommastellen)
                    {
                        return string.Format("{0:F2}", n);
                    }
                    else
                    {
                        // With no fractional digits n is whole, so the cast to long only drops the
                        // ".00".
                        return ((long)n).ToString();
                    }
                }
                else
                {
                    return string.Empty;
                }

            }
            catch
            {
                return string.Empty;
            }            
        }

        /// <summary>
        /// Reads one implied decimal: "125" gives "12.5".
        /// </summary>
        public static string GetStringFromZi(string data)
        {
            double n = Math.Round(double.Parse(data.Trim()) / 10.0d, 1);
            return string.Format("{0:F1}", n);
        }
    }
}
