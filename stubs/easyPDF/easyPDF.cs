// Stand-in for the easyPDF interop (a Windows product that can't be had here): only the members
// that indexer/pdf2txt.cs calls, reading the PDF with PdfPig. The licence keys are kept and not
// checked.
using System.Collections.Generic;
using System.IO;
using System.Text;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;

namespace BCL.easyPDF6.Interop.EasyPDFPrinter
{
    public interface Printer
    {
        string LicenseKey { get; set; }
    }

    public class PrinterClass : Printer
    {
        public string LicenseKey { get; set; }
    }
}

namespace BCL.easyPDF6.Interop.EasyPDFProcessor
{
    public enum prcCodePage
    {
        prcCP_ANSI = 0
    }

    public interface PDFProcessor
    {
        string LicenseKey { get; set; }
        void GetPageSize(string file, int pageIndex, out double width, out double height);
        void ExtractText(string pdf, string targetFile, string password, int firstPage, int lastPage, string pageSeparator, prcCodePage codePage);
    }

    public class PDFProcessorClass : PDFProcessor
    {
        public string LicenseKey { get; set; }

        /// <summary>The size of page pageIndex (counted from 0), in points.</summary>
        public void GetPageSize(string file, int pageIndex, out double width, out double height)
        {
            using (PdfDocument document = PdfDocument.Open(file))
            {
                UglyToad.PdfPig.Content.Page page = document.GetPage(pageIndex + 1);
                width = page.Width;
                height = page.Height;
            }
        }

        /// <summary>Writes the text of pages firstPage..lastPage (counted from 0), each ending in a line break, joined by the separator, in the code page (ANSI: the system's).</summary>
        public void ExtractText(string pdf, string targetFile, string password, int firstPage, int lastPage, string pageSeparator, prcCodePage codePage)
        {
            ParsingOptions options = new ParsingOptions();
            if (password != null) options.Password = password;
            List<string> pages = new List<string>();
            using (PdfDocument document = PdfDocument.Open(pdf, options))
            {
                for (int i = firstPage; i <= lastPage; i++) pages.Add(ContentOrderTextExtractor.GetText(document.GetPage(i + 1)) + "\n");
            }
            File.WriteAllText(targetFile, string.Join(pageSeparator, pages), Encoding.Default);
        }
    }
}

namespace BCL.easyPDF6.Interop.EasyPDFConverter
{
    // Named by a using line only.
    internal static class Converter
    {
    }
}
