// Stand-in for TFPconsole.exe, the outside text extractor that indexer/textfrompdf.cs runs as
// TFPconsole.exe "<pdf>" "<txt>": writes the text of every page of the PDF, line by line, to the
// second file with PdfPig, in the UTF-8 (without a byte order mark) that textfrompdf.cs reads it
// with. Exits 0, or 1 when the PDF can't be read.
using System;
using System.IO;
using System.Text;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;

class TFPconsole
{
    static int Main(string[] args)
    {
        try
        {
            StringBuilder text = new StringBuilder();
            using (PdfDocument document = PdfDocument.Open(args[0]))
            {
                foreach (Page page in document.GetPages()) text.AppendLine(ContentOrderTextExtractor.GetText(page));
            }
            File.WriteAllText(args[1], text.ToString(), new UTF8Encoding(false));
            return 0;
        }
        catch (Exception e)
        {
            Console.WriteLine("Could not extract text: " + e.Message);
            return 1;
        }
    }
}
