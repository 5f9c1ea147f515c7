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
            resizeThumbnailWidth = Convert.ToInt32(System.Configuration.ConfigurationManager.AppSettings["resizeThumbnailWidth"]);
            resizeThumbnails = Convert.ToBoolean(System.Configuration.ConfigurationManager.AppSettings["resizeThumbnails"]);
        }
        catch (Exception) { }

        if (Request["img"] != null)
        {
            try
            {
                renderImage(Request["img"]);
            }
            catch (Exception exp)
            {
                Response.Clear();

                HttpContext.Current.Response.ContentType = "text/html";
                Response.Write("Could not render " + Request["img"]);
                Response.Write("<BR>Error : " + exp.Message);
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
                Response.Write("Could not render " + Request["doc"]);
                Response.Write("<BR>Error : " + exp.Message);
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
                Response.Write("Could not render " + Request["txt"]);
                Response.Write("<BR>Error : " + exp.Message);
                Response.End();
            }
        }

        HttpContext.Current.Response.End();
        return;
    }
    public static void renderTxt(String txtdoc)
    {
        HttpContext.Current.Response.ContentType = "text/plain";
        HttpContext.Current.Response.WriteFile(txtdoc);
        return;
    }

    public static void renderDoc(String doc)
    {
        HttpContext.Current.Response.ContentType = "Application/pdf";
        HttpContext.Current.Response.WriteFile(doc);
        return;
    }

    public static void renderImage(String img)
    {
        if (resizeThumbnails)
        {
            int height;
            int width;
            int newHeight;

            System.Drawing.Image image = System.Drawing.Image.FromFile(img);

            width = image.Width;
            height = image.Height;

            newHeight = (int)(((float)resizeThumbnailWidth) * (float)height / width);

            HttpContext.Current.Response.ContentType = "image/jpeg";
            ImageResizer(image, resizeThumbnailWidth, newHeight).Save(HttpContext.Current.Response.OutputStream, System.Drawing.Imaging.ImageFormat.Jpeg);
            image.Dispose();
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

    public static System.Drawing.Image ImageResizer(System.Drawing.Image origImage, int intNewWidth, int intNewHeight)
    {

        System.Drawing.Image newImage = new System.Drawing.Bitmap(intNewWidth, intNewHeight);

        Graphics objGraphics = Graphics.FromImage(newImage);

        objGraphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;
        objGraphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
        objGraphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
        objGraphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;

        objGraphics.DrawImage(origImage, 0, 0, intNewWidth, intNewHeight);

        return (newImage);

    }
}
