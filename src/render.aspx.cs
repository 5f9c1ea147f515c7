/*
 * Streams a file from disk depending on which query parameter is present: img gives a JPEG
 * thumbnail, optionally scaled; doc gives a PDF; txt gives plain text. Each handler first checks
 * that the resolved path lies under an allowed folder and throws UnauthorizedAccessException if it
 * does not. Page_Load catches any exception, clears the output and writes an HTML-encoded error
 * instead. inCollectionFolder supplies the check for img and doc by scanning the collection
 * configs, and ImageResizer draws the scaled copy. The resize settings are static, so all requests
 * share them, and each load reads them again.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;


public partial class render : System.Web.UI.Page
{
    /// <summary>
    /// Static defaults shared by all requests; Page_Load may overwrite them on any request.
    /// </summary>
    private static int resizeThumbnailWidth=100;
    private static bool resizeThumbnails = true;
    public bool dummy()
    {
        return (false);
    }
    protected void Page_Load(object sender, EventArgs e)
    {
        //get resize parameters from config file
        try
        {
            // A missing key converts to 0 or false without throwing, so without these settings
            // resizing is off. A width that does not parse throws before the second line runs, so
            // both values stay as they were.
            resizeThumbnailWidth = Convert.ToInt32(System.Configuration.ConfigurationManager.AppSettings["resizeThumbnailWidth"]);
            resizeThumbnails = Convert.ToBoolean(System.Configuration.ConfigurationManager.AppSettings["resizeThumbnails"]);
        }
        catch (Exception) { }

        // Only the first parameter present is handled, with img tried before doc and doc before
        // txt; img is tested only for null, so an empty img still reaches renderImage, while doc
        // and txt must also be non-empty.
        if (Request["img"] != null)
        {
            try
            {
                renderImage(Request["img"]);
            }
            catch (Exception exp)
            {
                // Clear drops any buffered output so that the error text is not appended to partly
                // written image or file bytes.
                Response.Clear();

                HttpContext.Current.Response.ContentType = "text/html";
                Response.Write("Could not render " + HttpUtility.HtmlEncode(Request["img"]));
                Response.Write("<BR>Error : " + HttpUtility.HtmlEncode(exp.Message));
                Response.End();
            }

        }
        else if ( (Request["doc"] != null) && (Request["doc"] != ""))
        {
            try
            {
                renderDoc(Request["doc"]);
            }
            catch (Exception exp)
            {
                Response.Clear();

                HttpContext.Current.Response.ContentType = "text/html";
                Response.Write("Could not render " + HttpUtility.HtmlEncode(Request["doc"]));
                Response.Write("<BR>Error : " + HttpUtility.HtmlEncode(exp.Message));
                Response.End();
            }

        }
        else if ((Request["txt"] != null) && (Request["txt"] != ""))
        {
            try
            {
                renderTxt(Request["txt"]);
            }
            catch (Exception exp)
            {
                Response.Clear();

                HttpContext.Current.Response.ContentType = "text/html";
                Response.Write("Could not render " + HttpUtility.HtmlEncode(Request["txt"]));
                Response.Write("<BR>Error : " + HttpUtility.HtmlEncode(exp.Message));
                Response.End();
            }
        }

        // Ending the response here keeps anything else the page would render from following the
        // file bytes.
        HttpContext.Current.Response.End();
        return;
    }
    public static void renderTxt(String txtdoc)
    {
        // The path must resolve under the collections folder beside this page. GetFullPath
        // collapses .. segments before the prefix test, and the appended '/' stops a sibling such
        // as collections2 from matching.
        if (!System.IO.Path.GetFullPath(txtdoc).StartsWith(HttpContext.Current.Server.MapPath("collections") + "/")) throw new UnauthorizedAccessException("The file is not in the collections folder");
        HttpContext.Current.Response.ContentType = "text/plain";
        HttpContext.Current.Response.WriteFile(txtdoc);
        return;
    }

    public static void renderDoc(String doc)
    {
        // Only files under one of a collection's folderpaths entries are served, and always with a
        // PDF content type.
        if (!inCollectionFolder(doc, "folderpaths")) throw new UnauthorizedAccessException("The file is not in a collection's folder paths");
        HttpContext.Current.Response.ContentType = "Application/pdf";
        HttpContext.Current.Response.WriteFile(doc);
        return;
    }

    public static void renderImage(String img)
    {
        if (!inCollectionFolder(img, "thumbnailfolder")) throw new UnauthorizedAccessException("The file is not in a collection's thumbnail folder");
        if (resizeThumbnails)
        {
            int height;
            int width;
            int newHeight;

            using (System.Drawing.Image image = System.Drawing.Image.FromFile(img))
            {
                width = image.Width;
                height = image.Height;

                // The height keeps the aspect ratio, e.g. 800×600 at width 100 gives 100 × 600 /
                // 800 = 75; the cast truncates any fraction.
                newHeight = (int)(((float)resizeThumbnailWidth) * height / width);

                HttpContext.Current.Response.ContentType = "image/jpeg";
                // The source image and the resized bitmap are both disposed once the JPEG has been
                // written to the response stream.
                using (System.Drawing.Image resized = ImageResizer(image, resizeThumbnailWidth, newHeight))
                    resized.Save(HttpContext.Current.Response.OutputStream, System.Drawing.Imaging.ImageFormat.Jpeg);
            }
        }
        else
        {
            HttpContext.Current.Response.ContentType = "image/jpeg";
            try
            {
                HttpContext.Current.Response.WriteFile(img);
            }
            catch { }
        }
        return;
    }

    /// <summary>
    /// True when the file lies in a folder that a collection's config names under the element
    /// (folder paths are separated by ';').
    /// </summary>
    private static bool inCollectionFolder(String file, String element)
    {
        // Scans each collection subfolder that has a config_<id>.xml; a folder without the file,
        // or a config without the element, is skipped. Matching is a string prefix test on full
        // paths with a '/' appended, so /data/docs does not match /data/docs2/x.
        String collections = HttpContext.Current.Server.MapPath("collections");
        String full = System.IO.Path.GetFullPath(file);
        foreach (String dir in System.IO.Directory.GetDirectories(collections))
        {
            String config = dir + "/config_" + System.IO.Path.GetFileName(dir) + ".xml";
            if (!System.IO.File.Exists(config)) continue;
            System.Xml.XmlDocument xmlDoc = new System.Xml.XmlDocument();
            xmlDoc.Load(config);
            System.Xml.XmlNode node = xmlDoc.SelectSingleNode("/collection/" + element);
            if (node == null) continue;
            foreach (String folder in node.InnerText.Split(';'))
                if (folder.Trim() != "" && full.StartsWith(System.IO.Path.GetFullPath(folder.Trim()).TrimEnd('/') + "/")) return true;
        }
        return false;
    }

    /// <summary>
    /// Returns a new Bitmap of the given size with the whole source stretched onto it using
    /// high-quality settings; the caller must dispose the result. A width or height of zero makes
    /// the Bitmap constructor throw.
    /// </summary>
    public static System.Drawing.Image ImageResizer(System.Drawing.Image origImage, int intNewWidth, int intNewHeight)
    {

        System.Drawing.Image newImage = new System.Drawing.Bitmap(intNewWidth, intNewHeight);

        Graphics objGraphics = Graphics.FromImage(newImage);

        objGraphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;
        objGraphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
        objGraphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
        objGraphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;

        objGraphics.DrawImage(origImage, 0, 0, intNewWidth, intNewHeight);
        objGraphics.Dispose();

        return (newImage);

    }
}
