// Stand-in for the PDF renderer that made thumbnails, which is not rebuilt here: it writes a blank
// white GIF with the proportions of the PDF's first page.
using System.Drawing;
using System.Drawing.Imaging;
using iTextSharp.text.pdf;

namespace indexer
{
    class pdfThumbnail
    {
        /// <summary>False when the PDF can't be read.</summary>
        public static bool createPdfThumbnail(string pdfFile, string gifFile)
        {
            iTextSharp.text.Rectangle size;
            try
            {
                PdfReader reader = new PdfReader(pdfFile);
                size = reader.GetPageSize(1);
                reader.Close();
            }
            catch (System.Exception)
            {
                return false;
            }
            using (Bitmap image = new Bitmap(200, System.Math.Max(1, (int)(200 * size.Height / size.Width))))
            {
                using (Graphics g = Graphics.FromImage(image)) g.Clear(Color.White);
                image.Save(gifFile, ImageFormat.Gif);
            }
            return true;
        }
    }
}
