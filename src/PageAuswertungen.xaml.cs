/*
 * Shows generated reports in a picker and displays the chosen one in one of two viewers. When HTML
 * mode is on and the platform is Android it uses a web view; otherwise it uses a PDF viewer. The
 * picker's items come from the shared list staticVariables.SelAuswertungenListe, and
 * AktuelleSelektion names the report shown again each time the page appears. Leaving the page
 * clears the viewer and the picker selection, and appearing refills the picker and reloads
 * AktuelleSelektion, so that property decides what is shown after navigation. The PDF viewer
 * becomes visible and hides the web view once its document has loaded.
 */
using MobileKasseReports.Classes;
using Syncfusion.SfPdfViewer.XForms;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.Xaml;
using StackOrientation = Xamarin.Forms.StackOrientation;
using TapGestureRecognizer = Xamarin.Forms.TapGestureRecognizer;

namespace MobileKasseReports
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PageAuswertungen : ContentPage
    {
        public bool OnlyReportsShown = false;

        /// <summary>
        /// View model whose Document is set to the same stream the viewer receives.
        /// </summary>
        public PdfViewerViewModel pdfModel = new PdfViewerViewModel();

        public PageAuswertungen()
        {
            InitializeComponent();
            pdfViewerControl.IsVisible = false;
            pdfViewerControl.InputFileStream = null;
            pdfViewerControl.DocumentLoaded += PdfViewerControl_DocumentLoaded;
            pdfViewerControl.DocumentSaveInitiated += PdfViewerControl_DocumentSaveInitiated;
        }

        private void PdfViewerControl_DocumentSaveInitiated(object sender, DocumentSaveInitiatedEventArgs args)
        {
        }

        /// <summary>
        /// Visibility changes are posted to the main thread, where Xamarin.Forms controls must be
        /// changed.
        /// </summary>
        private void PdfViewerControl_DocumentLoaded(object sender, EventArgs args)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                pdfViewerControl.IsVisible = true;
                _webViewHtml.IsVisible = false;
            });
        }

        public SelectedAuswertung AktuelleSelektion { get; set; } = null;

        /// <summary>
        /// The HTML branch clears the picker and empties the web view at once. The PDF branch posts
        /// its work to the main thread, hides the viewer and drops the model's document. Setting
        /// SelectedIndex to -1 may fire picker_SelectedIndexChanged with no selected item, which
        /// that handler skips.
        /// </summary>
        public void ClearReportInViewer()
        {
            if (staticVariables.AllgemeineSettings.UseHtml && Device.RuntimePlatform == Device.Android)
            {
                pickerAuswertungen.SelectedIndex = -1;
                _webViewHtml.Source              = new HtmlWebViewSource { Html = string.Empty };
            }
            else
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    pickerAuswertungen.SelectedIndex = -1;
                    pdfViewerControl.IsVisible       = false;
                    pdfModel.Document                = null;
                });
            }
        }

        /// <summary>
        /// Same as ClearReportInViewer, except that the HTML branch also hides the PDF viewer.
        /// </summary>
        public void ClearReportInViewerHistory()
        {
            if (staticVariables.AllgemeineSettings.UseHtml && Device.RuntimePlatform == Device.Android)
            {
                pickerAuswertungen.SelectedIndex = -1;
                _webViewHtml.Source              = new HtmlWebViewSource { Html = string.Empty };
                pdfViewerControl.IsVisible       = false;
            }
            else
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    pickerAuswertungen.SelectedIndex = -1;
                    pdfViewerControl.IsVisible       = false;
                    pdfModel.Document                = null;
                });
            }
        }

        /// <summary>
        /// Replaces the shared report list with an empty one and forgets the current selection, so
        /// a later OnAppearing returns early without showing anything; any exception is ignored.
        /// </summary>
        public void Button_Clicked(object sender, EventArgs e)
        {
            try
            {
                staticVariables.SelAuswertungenListe = new List<SelectedAuswertung>();
                pickerAuswertungen.ItemsSource       = null;
                AktuelleSelektion                    = null;
                ClearReportInViewer();
            }
            catch (Exception)
            {
            }
        }

        private void picker_SelectedIndexChanged(object sender, EventArgs e)
        {
            Picker selectedPicker = sender as Picker;
            try
            {
                if (selectedPicker != null && selectedPicker.SelectedItem != null)
                {
                    // Items that are not SelectedAuswertung objects are ignored.
                    SelectedAuswertung selItem = selectedPicker.SelectedItem as SelectedAuswertung;
                    if (selItem != null)
                    {
                        if (staticVariables.AllgemeineSettings.UseHtml && Device.RuntimePlatform == Device.Android)
                        {
                            HtmlWebViewSource htmlSource = new HtmlWebViewSource();
                            htmlSource.Html = selItem.HtmlViewString;
                            _webViewHtml.Source = null;
                            _webViewHtml.Source = htmlSource;
                            _webViewHtml.IsVisible = true;

                        }
                        else
                        {
                            // The viewer and the view model are handed the same stream instance.
                            // Reselecting an item reuses that stream, so it is read from its start
                            // again.
                            selItem.DocumentStream.Position = 0;
                            pdfModel.Document    = selItem.DocumentStream;
                            pdfViewerControl.InputFileStream = selItem.DocumentStream;
                            pdfViewerControl.IsVisible = true;
                        }

                    }
                }
            }
            catch (Exception es)
            {
                // Any failure, such as a report with no stream in PDF mode, is shown to the user
                // instead of being thrown.
                DisplayAlert("Achtung", "Fehler Picker PDF: " + es.Message, "OK");
            }
        }

        /// <summary>
        /// Empties the viewer when leaving; OnAppearing restores the report from AktuelleSelektion.
        /// </summary>
        protected override void OnDisappearing()
        {
            ClearReportInViewer();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Nothing is reloaded when no report has been selected.
            if (AktuelleSelektion == null)
            {
                return;
            }

            Device.BeginInvokeOnMainThread(() =>
               {
                   // Detaching and reattaching ItemsSource makes the picker show the current
                   // contents of the shared list, which may have been replaced while the page was
                   // hidden.
                   pickerAuswertungen.ItemsSource   = null;
                   pickerAuswertungen.SelectedIndex = -1;
                   Task.Delay(50);
                   pickerAuswertungen.ItemsSource = staticVariables.SelAuswertungenListe;

                   try
                   {
                       // Closes a loading dialog if one is open; a failure here must not stop the
                       // report from being shown.
                       Acr.UserDialogs.UserDialogs.Instance.HideLoading();
                   }
                   catch (Exception)
                   {


                   }

                   try
                   {
                       if (staticVariables.AllgemeineSettings.UseHtml && Device.RuntimePlatform == Device.Android)
                       {
                           HtmlWebViewSource htmlSource = new HtmlWebViewSource();
                           htmlSource.Html = AktuelleSelektion.HtmlViewString;
                           _webViewHtml.Source = htmlSource;
                           _webViewHtml.IsVisible = true;
                           pdfViewerControl.IsVisible = false;
                       }
                       else
                       {
                           // The stream is rewound because an earlier display may have read it to
                           // its end.
                           AktuelleSelektion.DocumentStream.Position = 0;
                           pdfModel.Document = AktuelleSelektion.DocumentStream;
                           pdfViewerControl.InputFileStream = pdfModel.Document;
                           _webViewHtml.IsVisible = false;
                           pdfViewerControl.IsVisible = true;

                       }

                   }
                   catch (Exception)
                   {
                       // Reached, for example, when AktuelleSelektion has no stream in PDF mode.
                       DisplayAlert("Achtung", "Fehler bei der Übertragung: Bitte wiederholen sie den Vorgang!", "OK");
                   }


               }
            );
        }
    }
}
