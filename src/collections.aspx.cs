/*
 * Renders an HTML table with one row for each subfolder of the collections folder beside this
 * page, using values read from that folder's config XML. Page_Load first requires the session
 * value AUTHENTICATED to equal "Y"; otherwise it sends the parent frame to logon and ends the
 * response. It then writes the head and header row and calls doCollections, which lists the
 * folders and hands each one to lookupCollectionDetails. That method reads the fields and writes
 * the row straight into the current response, so the two helpers share nothing but that response.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Xml;
using System.IO;

public partial class collections : System.Web.UI.Page
{
    protected void Page_Load(object sender, EventArgs e)
    {
        // The cast of a missing key gives null, which is not equal to "Y", so a session that never
        // logged on counts as unauthenticated.
        bool AUTHENTICATED = ((string)Session["AUTHENTICATED"] == "Y");
        if (!AUTHENTICATED)
        {
            Response.Write("<SCRIPT>parent.location='main.aspx?mode=logon'</SCRIPT>");
            // Response.End stops the page here, so no listing is written for an unauthenticated
            // request.
            Response.End();
        }
        Response.Write("<!DOCTYPE html PUBLIC \"-//W3C//DTD XHTML 1.0 Transitional//EN\" \"http://www.w3.org/TR/xhtml1/DTD/xhtml1-transitional.dtd\">");
        Response.Write("<html xmlns=\"http://www.w3.org/1999/xhtml\" >");
        Response.Write("<head runat=\"server\">");
        Response.Write("<title>Collections</title>");
        Response.Write("<link rel=\"stylesheet\" type=\"text/css\" href=\"style.css\" title=\"1024px style\" media=\"screen,projection\" />");
        Response.Write("</head>");


        Response.Write("<table cellspacing=6><TR>");
        Response.Write("<th>ID</th><th>Collection Name</th><th>Status</th><th>Last Updated</th><th>Index Log</th><th>Documents</th>");
        doCollections();
        Response.Write("</TR></TABLE>");

        return;

    }
    private static void doCollections()
    {
        //get details
        String apphome = System.Web.HttpContext.Current.Server.MapPath("collections.aspx");
        // MapPath gives the physical path of collections.aspx; cutting at its name keeps the
        // trailing separator, e.g. C:\site\collections.aspx becomes C:\site\.
        apphome = apphome.Substring(0, apphome.IndexOf("collections.aspx"));

        String path = apphome + "/collections";
        // Each immediate subfolder counts as one collection, and its folder name is the collection
        // id used to build collections/<id>/config_<id>.xml; a folder without that file makes Load
        // below throw.
        String[] files = Directory.GetDirectories(path);
        foreach (String file in files)
        {
            String collectionid = Path.GetFileName(file);
            String collectionDef = apphome + "/collections" + "/" + collectionid + "/config_" + collectionid + ".xml";
            lookupCollectionDetails(collectionid, collectionDef);
        }
    }

    /// <summary>
    /// Reads five optional text values from one config and writes one table row; missing values
    /// keep the defaults set here, and numDocs starts as "0" so the number format below still has
    /// input.
    /// </summary>
    private static void lookupCollectionDetails(String collectionid, String collectionDef)
    {
        String collectionName="";
        String status = "";
        String numDocs = "0";
        String lastUpdated = "";
        String lastLogFile = "";

        XmlDocument xmlDoc = new XmlDocument();
        xmlDoc.Load(collectionDef);
        //Collection Name
        XmlNode node = xmlDoc.SelectSingleNode("/collection/collectionname/text()");
        if (node != null)
            collectionName = node.Value;
        if (collectionName == "")
            collectionName = "[Missing Collection Name]";

        //Collection Status
        node = xmlDoc.SelectSingleNode("collection/collectionstatus/text()");
        if (node != null)
            status = node.Value;
        //Num Documents
        node = xmlDoc.SelectSingleNode("collection/numdocuments/text()");
        if (node != null)
            numDocs = node.Value;
        //Last Updated
        node = xmlDoc.SelectSingleNode("collection/lastupdated/text()");
        if (node != null)
            lastUpdated = node.Value;
        //Last Log File
        node = xmlDoc.SelectSingleNode("collection/lastlogfile/text()");
        if (node != null)
            lastLogFile = node.Value;

        HttpContext.Current.Response.Write("<tr><td>" + collectionid + "</td>");
        HttpContext.Current.Response.Write("<td><a target=_parent href=main.aspx?mode=editcollection&collectionid=" + 
            collectionid + ">" + collectionName + "</a></td>");
        HttpContext.Current.Response.Write("<td>" + status + "</td>");
        HttpContext.Current.Response.Write("<td>" + lastUpdated + "</td>");
        // The stored log file path goes to render.aspx as its txt parameter, which serves the file
        // as plain text.
        HttpContext.Current.Response.Write("<td><a target=_blank href='render.aspx?txt=" + lastLogFile + "'><img src=img/t-last-log.gif>&nbsp;Last Log</a></td>");
        // numDocs must parse as a 32-bit integer or Convert.ToInt32 throws; {0:n0} adds group
        // separators and no decimals, e.g. "12345" becomes 12,345 in an en-US culture.
        HttpContext.Current.Response.Write("<td align=right>" + String.Format("{0:n0}",Convert.ToInt32(numDocs)) + "</td>");
        HttpContext.Current.Response.Write("<td><a target=_blank href=\"search.aspx?collectionid=" + collectionid + "\"><img src=img/t-search.gif>&nbsp;Search</a></td></tr>");

        return;
    }
}
