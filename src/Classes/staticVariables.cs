/*
 * Keeps app-wide state in static fields and opens the local SQLite database lazily. AlgSettings is
 * a table row of general report settings, and AllgemeineSettings starts as an empty instance until
 * something replaces it. Database opens the database file on first access, through IFileHelper on
 * iOS and in the personal documents folder elsewhere, and returns the same ItemDatabase after
 * that.
 */
using SQLite;
using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace MobileKasseReports.Classes
{
    public class AlgSettings
    {
        [PrimaryKey, AutoIncrement]
        public Int32 ID { get; set; }

        public bool UseHtml { get; set; }
        public string AuswertungGruppierung { get; set; }
        public string AuswertungAusgabeArt { get; set; }
    }

    public class staticVariables
    {
        public static string pdfPath = "";
        public static string htmlPath = "";

        // Database database
        static ItemDatabase database;

        /// <summary>
        /// Passed to GetUpdateStream by the update flow.
        /// </summary>
        public static string WS;

        // In App Update.
        public static string UpdateFilename;

        public static int SettingsID = 0;

        public static Page MainPage = null;

        public static string CommunicationID = "12345";
        public static bool IsEneterFramework = true;

        public static AlgSettings AllgemeineSettings = new AlgSettings();

        public static List<SelectedAuswertung> SelAuswertungenListe = null; 

        /// <summary>
        /// The first access creates the ItemDatabase. If its constructor throws, the exception
        /// reaches the caller and the field stays null, so the next access tries again.
        /// </summary>
        public static ItemDatabase Database
        {
            get
            {
                if (database == null)
                {
                    try
                    {
                        string dbPath = "";

                        switch (Device.RuntimePlatform)
                        {
                            case Device.iOS:
                                dbPath = DependencyService.Get<IFileHelper>().GetLocalFilePath("X3000SQLite.dba");
                                break;
                            case Device.Android:
                                dbPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "X3000SQLite.dba");
                                break;
                            default:
                                dbPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "X3000SQLite.dba");
                                break;
                        }
                        database = new ItemDatabase(dbPath);
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                }
                return database;
            }
        }
    }
}
