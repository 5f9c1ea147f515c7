/*
 * Extracts a PDF's text with the easyPDF processor into a temporary text file, then reads it back
 * and returns it with XML special characters replaced by spaces. The printer and processor objects
 * are static and shared across calls, and the license key is set on both before each extraction.
 */
using System;
using System.Text;
using BCL.easyPDF6.Interop.EasyPDFProcessor;
using BCL.easyPDF6.Interop.EasyPDFPrinter;
using BCL.easyPDF6.Interop.EasyPDFConverter;
using System.IO;

namespace indexer
{
    class pdf2txt
    {
        static Printer oPrinter = new PrinterClass();
        static PDFProcessor oPDFProcessor = new PDFProcessorClass();
        static string BCLKey = "YOUR-EASYPDF-LICENSE-KEY";

        public static string ConvertPDFtoTXT(string pdfFile, int pages, string pageSep, string xmlFile)
        {
            string returnString = "";
            // The full XML output path plus ".txt", so out.xml becomes out.xml.txt. It is deleted
            // after reading unless debug is on.
            string targetFile = Path.GetFullPath(xmlFile) + ".txt";
            
            oPrinter.LicenseKey = BCLKey;
            oPDFProcessor.LicenseKey = BCLKey;
            
            if (tabuladxcl.debug) tabuladxcl.doOut("Before Extract Text");
            try
            {
                double x1, y1;
                oPDFProcessor.GetPageSize(pdfFile, 0, out x1, out y1);
                // Page indexes here start at 0, so 0 to pages-1 covers the whole document. The
                // ANSI code page is why the file is read back with Encoding.Default.
                oPDFProcessor.ExtractText(pdfFile, targetFile, null, 0, pages - 1, pageSep, prcCodePage.prcCP_ANSI);
            }
            catch (Exception)
            {
                tabuladxcl.doOut("Error Extracting Text ");
                // Rethrown so that genixmlfile's catch can record the error and fall back to the
                // other engine.
                throw;
            }
            if (tabuladxcl.debug) tabuladxcl.doOut("After Extract Text Test");

            TextReader tr = new StreamReader(targetFile, System.Text.Encoding.Default);
            returnString = tr.ReadToEnd();
            returnString = returnString.Replace('&', ' ');
            returnString = returnString.Replace('<', ' ');
            returnString = returnString.Replace('>', ' ');
            returnString = returnString.Replace('\"', ' ');
            returnString = returnString.Replace('\'', ' ');
            // Round-tripping through UTF-8 turns any unpaired surrogate into U+FFFD.
            returnString = System.Text.Encoding.UTF8.GetString(System.Text.Encoding.UTF8.GetBytes(returnString));
            tr.Close();
            if (!tabuladxcl.debug) File.Delete(targetFile);

            return returnString;
        }
    }
}
