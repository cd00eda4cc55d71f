/*
 * Android renderer for CustomWebView that sets the native WebView up for JavaScript, zoom and file
 * access, and shows local PDF files through a pdfviewer page bundled in the app assets. When the
 * element's Uri changes to the path of an existing file, it loads that asset index.html with the
 * path as the file query parameter.
 */
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Views;
using Android.Webkit;
using Android.Widget;
using MobileKasseReports.Classes;
using MobileKasseReports;
using MobileKasseReports.Droid;
using System;
using System.ComponentModel;
using System.IO;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

[assembly: ExportRenderer(typeof(CustomWebView), typeof(CustomWebViewRenderer))]
namespace MobileKasseReports.Droid
{
    public class CustomWebViewRenderer : WebViewRenderer
    {
        public CustomWebViewRenderer(Context context) : base(context)
        {

        }

        protected override void OnElementChanged(ElementChangedEventArgs<Xamarin.Forms.WebView> e)
        {
            base.OnElementChanged(e);

            if (e.NewElement != null)
            {
                // These settings apply when an element is attached; the Uri handler below applies
                // them again along with the file-access flags.
                Control.Settings.AllowUniversalAccessFromFileURLs = true;
                Control.Settings.JavaScriptEnabled = true;
                Control.Settings.BuiltInZoomControls = true;
                Control.Settings.DisplayZoomControls = true;
                // Text is scaled to 115 percent of its normal size.
                Control.Settings.TextZoom = 115;
                // A WebChromeClient lets the page use browser features such as JavaScript dialogs,
                // which a WebView without one does not show.
                Control.SetWebChromeClient(new Android.Webkit.WebChromeClient());
            }
        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);

            // The property name is compared as a literal, so only a property named exactly "Uri"
            // triggers loading.
            if (e.PropertyName == "Uri")
            {
                var webView = (this.Element as CustomWebView);

                Control.Settings.AllowUniversalAccessFromFileURLs = true;
                Control.Settings.AllowFileAccessFromFileURLs = true;
                Control.Settings.AllowFileAccess = true;
                Control.Settings.JavaScriptEnabled = true;
                Control.Settings.BuiltInZoomControls = true;
                Control.SetWebChromeClient(new Android.Webkit.WebChromeClient());

                // A Uri that is not an existing local path, such as an http URL, loads nothing
                // here.
                if (File.Exists(webView.Uri))
                {
                    var url = string.Format("file:///android_asset/pdfviewer/index.html?file={0}", webView.Uri);

                    Control.LoadUrl(url);
                }

                return;
            }
        }
    }
}
