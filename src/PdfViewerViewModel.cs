using System.IO;

namespace MobileKasseReports
{
    /// <summary>
    /// Hält den Stream des angezeigten PDF-Dokuments.
    /// </summary>
    public class PdfViewerViewModel
    {
        public Stream Document { get; set; }
    }
}
