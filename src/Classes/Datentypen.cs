/*
 * Plain data holders for the report screens: a report kind with index, label and code, a generated
 * report that carries either a PDF stream or an HTML string, and pick-list entries for grouping
 * and output type.
 */
using System;
using Xamarin.Forms;

namespace MobileKasseReports.Classes
{
    public class cArtAuswertung
    {
        public int Index { get; set; }
        public string Bezeichnung { get; set; }
        public string Knz { get; set; }
        
        // Un Datamodule wird zusätzlich der ConnectionName angegeben
        public string ConnectionName { get; set; }

        public cArtAuswertung(int i, string bez, string knz)
        {
            Index = i;
            Bezeichnung = bez;
            Knz = knz;
        }
        /// <summary>
        /// Used when the report kind must also name a connection; the three-argument constructor
        /// leaves ConnectionName null.
        /// </summary>
        public cArtAuswertung(int i, string bez, string knz, string connectionname)
        {
            Index = i;
            Bezeichnung = bez;
            Knz = knz;
            ConnectionName = connectionname;
        }

    }


    public class SelectedAuswertung
    {
        public cArtAuswertung ArtAuswertung { get; set; }
        /// <summary>
        /// The page reads this stream unless HTML display is on and the platform is Android, in
        /// which case HtmlViewString is shown instead.
        /// </summary>
        public System.IO.Stream DocumentStream { get; set; } = null;
        public string HtmlViewString { get; set; } = null;
        public string Bezeichnung { get; set; }
        public string Text { get; set; }
 
    }

    public class cORGruppierung
    {
        public string Index { get; set; }
        public string Bezeichnung { get; set; }



        public cORGruppierung(string index, string bezeichnung)
        {
            Index = index;
            Bezeichnung = bezeichnung;
        }

    }

    public class cORAusgabeart
    {
        public int Index { get; set; }
        public string Bezeichnung { get; set; }



        public cORAusgabeart(int index, string bezeichnung)
        {
            Index = index;
            Bezeichnung = bezeichnung;
        }

    }

}
