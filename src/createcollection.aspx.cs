/*
 * Creates a new collection each time an authenticated session loads the page. It takes the id from
 * nextcollectionid in the global config and saves the counter plus one. It then builds the
 * collection's folder tree, copies the collection template to config_<id>.xml, fills in the id,
 * default name, folders, status and timestamp, and calls doClear on the index folder. Finally it
 * alerts the id and sends the parent frame back to the collections list. The counter is saved
 * before any folder is made, so a later failure still uses up that id.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.IO;
using System.Xml;
using SearchBlackBox.Luca.Analysis.Standard;
using SearchBlackBox.Luca.Index;

public partial class createcollection : System.Web.UI.Page
{
    protected void Page_Load(object sender, EventArgs e)
    {
        bool AUTHENTICATED = ((string)Session["AUTHENTICATED"] == "Y");
        if (!AUTHENTICATED)
        {
            Response.Write("<SCRIPT>parent.location='main.aspx?mode=logon'</SCRIPT>");
            Response.End();
        }


        String config;
        String ctemplate;
        String cdetails;
        String collectionid = "";
        int nextid = 0;

        //get config and template loc
        String apphome = System.Web.HttpContext.Current.Server.MapPath("collections.aspx");
        // Cutting at "/collections.aspx" drops the separator too, e.g. /site/collections.aspx
        // becomes /site; if the mapped path lacks that text, IndexOf returns -1 and Substring
        // throws.
        apphome=apphome.Substring(0,apphome.IndexOf("/collections.aspx"));

        config = apphome + "/config/tabuladx_config.xml";
        ctemplate = apphome + "/config/collection_template.xml";

        //get next collection id
        XmlDocument xmlDoc = new XmlDocument();
        xmlDoc.Load(config);
        XmlNode node = xmlDoc.SelectSingleNode("/tabuladx/nextcollectionid");
        // The stored value is the id to use now; it must parse as Int32, and the value plus one is
        // written back, e.g. 7 is used and 8 is saved.
        collectionid = node.InnerText;
        nextid = Convert.ToInt32(collectionid);
        nextid = nextid + 1;
        node.InnerText = nextid.ToString();

        //save next collection id
        xmlDoc.Save(config);

        String collectionPath = apphome + "/collections/" + collectionid;
        // CreateDirectory also creates missing parent folders and does nothing when the folder
        // already exists.
        System.IO.Directory.CreateDirectory(collectionPath);
        System.IO.Directory.CreateDirectory(collectionPath + "/temp");
        System.IO.Directory.CreateDirectory(collectionPath + "/indexlog");
        System.IO.Directory.CreateDirectory(collectionPath + "/index");
        System.IO.Directory.CreateDirectory(collectionPath + "/thumbnails");

            
        //copy the config file
        cdetails = collectionPath + "/config_" + collectionid + ".xml";
        // File.Copy without overwrite throws if this config already exists, which stops the
        // request before any template value is changed.
        System.IO.File.Copy(ctemplate, cdetails);

        //update the collections details
        xmlDoc.Load(cdetails);
        // Each of these elements must exist in the template; otherwise SelectSingleNode returns
        // null and setting InnerText throws.
        node = xmlDoc.SelectSingleNode("/collection/collectionid");
        node.InnerText = collectionid;
        node = xmlDoc.SelectSingleNode("/collection/collectionname");
        node.InnerText = "Collection " + collectionid;
        node = xmlDoc.SelectSingleNode("/collection/indexfolder");
        node.InnerText = collectionPath + "/index";
        node = xmlDoc.SelectSingleNode("/collection/thumbnailfolder");
        node.InnerText = collectionPath + "/thumbnails";
        node = xmlDoc.SelectSingleNode("/collection/collectionstatus");
        node.InnerText = "Created";
        node = xmlDoc.SelectSingleNode("/collection/lastupdated");
        // collections.aspx shows this text as it stands in its Last Updated column.
        node.InnerText = DateTime.Now.ToString("dd-MMM-yyyy HH:mm:ss");

        //save document
        xmlDoc.Save(cdetails);

        //now create the new index
        doClear(collectionPath + "/index");

        Response.Write("<script>alert(\"Collection " + collectionid + " created\"); parent.location=\"main.aspx?mode=collections\";</script>");
        Response.End();
        return;
       
    }
    /// <summary>
    /// Opens an IndexWriter on the folder with a StandardAnalyzer and third argument true, then
    /// closes it at once. Any exception is written to the page and ends the response, so the
    /// success alert is never sent.
    /// </summary>
    private void doClear(String indexFolder)
    {

        IndexWriter indexWriter = null;
        try {
            indexWriter = new IndexWriter(indexFolder, new StandardAnalyzer(), true);
            indexWriter.Close();
        }
        catch (Exception exIndex) {
            Response.Write("Could not Clear Collection [" + exIndex.Message + "]");
            Response.End();
        }

        return;
    }
}
