using Xamarin.Forms;

namespace MobileKasseReports
{
    /// <summary>
    /// WebView für die HTML-Auswertung; Uri ist der Pfad einer lokalen Datei.
    /// </summary>
    public class CustomWebView : WebView
    {
        public static readonly BindableProperty UriProperty =
            BindableProperty.Create(nameof(Uri), typeof(string), typeof(CustomWebView), default(string));

        public string Uri
        {
            get { return (string)GetValue(UriProperty); }
            set { SetValue(UriProperty, value); }
        }
    }
}
