// Stand-in for Syncfusion's Xamarin controls: SfPdfViewer reads the PDF from the stream's start
// when InputFileStream is set, keeps the text of its pages and raises DocumentLoaded; SfButton;
// SyncfusionLicenseProvider keeps the key it is given and accepts none as valid, so the viewer's
// screen line notes beside the document's text that no valid licence is registered.
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Xamarin.Forms;

namespace Syncfusion.SfPdfViewer.XForms
{
    public class DocumentSaveInitiatedEventArgs : EventArgs
    {
    }

    public class SfPdfViewer : View
    {
        Stream _inputFileStream;

        public event EventHandler DocumentLoaded;
        public event EventHandler<DocumentSaveInitiatedEventArgs> DocumentSaveInitiated;

        /// <summary>The text that the loaded document's pages show.</summary>
        public string PageText { get; private set; }

        public Stream InputFileStream
        {
            get => _inputFileStream;
            set
            {
                _inputFileStream = value;
                PageText = null;
                if (value == null)
                    return;
                value.Seek(0, SeekOrigin.Begin);
                var ms = new MemoryStream();
                value.CopyTo(ms);
                PageText = ReadPageText(ms.ToArray());
                DocumentLoaded?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>The strings that the page's content streams show (Tj and TJ), in order.</summary>
        static string ReadPageText(byte[] pdf)
        {
            string text = Encoding.Latin1.GetString(pdf);
            if (!text.StartsWith("%PDF-"))
                throw new InvalidDataException("not a PDF document");
            var sb = new StringBuilder();
            foreach (Match m in Regex.Matches(text, @"\((?<s>(?:\\.|[^\\)])*)\)\s*Tj|(?<z>T\*|')"))
            {
                if (m.Groups["z"].Success)
                    sb.Append(' ');
                else
                    sb.Append(Regex.Replace(m.Groups["s"].Value, @"\\(.)", "$1")).Append(' ');
            }
            return Regex.Replace(sb.ToString(), @"\s+", " ").Trim();
        }

        public override string ToString() => (PageText ?? "")
            + (Syncfusion.Licensing.SyncfusionLicenseProvider.IsValid(Syncfusion.Licensing.SyncfusionLicenseProvider.LicenseKey) ? "" : "  (keine gültige Lizenz registriert)");
    }
}

namespace Syncfusion.XForms.Buttons
{
    public class SfButton : Button
    {
    }
}

namespace Syncfusion.Licensing
{
    public static class SyncfusionLicenseProvider
    {
        public static string LicenseKey { get; private set; }

        public static void RegisterLicense(string licenseKey)
        {
            LicenseKey = licenseKey;
        }

        /// <summary>No key is valid here.</summary>
        public static bool IsValid(string licenseKey) => false;
    }
}
