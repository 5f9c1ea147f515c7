/*
 * Shows and saves one collection's settings, stored in collections/<id>/config_<id>.xml. Page_Load
 * checks the session value, clears every public field, takes collectionid from the request and
 * rejects any id whose full path is not a direct child of the collections folder. It then deletes
 * the collection folder, or reads the config through getConfig, or checks and saves the posted
 * form with doUpdate and reads the file back. The public string fields are shared by these
 * methods: doUpdate fills them from the form, and getConfig overwrites them from the file, turning
 * stored "true" into "checked" and ';' lists into one entry per line.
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

public partial class editcollection : System.Web.UI.Page
{
    /// <summary>
    /// Per-request state: after doUpdate the boolean settings hold "true" or "false", while after
    /// getConfig they hold "checked" or keep their earlier value.
    /// </summary>
    public string collectionName = "";
    /// <summary>
    /// Comes from the request in Page_Load and picks the folder and config file that every method
    /// here works on.
    /// </summary>
    public string collectionid = "";
    public string folderPaths = "";
    public string collectionDescription = "";
    public string filePattern = "";
    public string indexFolder = "";
    public string indexBatchSize = "";
    public string alwaysOptimize = "";
    public string checkDeleted = "";
    public string resultsPerPage = "";
    public string XSLFile = "";
    public string thumbnails = "";
    public string thumbnailFolder = "";
    public string indexLogging = "";
    public string indexLogFile = "";
    public string indexDocInfo = "";
    public string indexBookmarks = "";
    public string indexXMP = "";
    public string indexAnnotations = "";
    public string XMPFields = "";
    /// <summary>
    /// Full path of the collection's config file, set in Page_Load before getConfig or doUpdate use
    /// it.
    /// </summary>
    public string collectionDef = "";
    /// <summary>
    /// When true, doUpdate writes each posted value to the page before saving; it starts false.
    /// </summary>
    public bool debug = false;

    /// <summary>
    /// Unauthenticated sessions, invalid ids and deletes each end the response early; only the view
    /// and update branches reach getConfig.
    /// </summary>
    protected void Page_Load(object sender, EventArgs e)
    {
        bool AUTHENTICATED = ((string)Session["AUTHENTICATED"] == "Y");
        if (!AUTHENTICATED)
        {
            Response.Write("<SCRIPT>parent.location='main.aspx?mode=logon'</SCRIPT>");
            Response.End();
        }


        // Every field is cleared before this request's values are read, so getConfig and doUpdate
        // start from empty strings.
        collectionName = "";
        collectionid = "";
        folderPaths = "";
        collectionDescription = "";
        filePattern = "";
        indexFolder = "";
        indexBatchSize = "";
        alwaysOptimize = "";
        checkDeleted = "";
        resultsPerPage = "";
        XSLFile = "";
        thumbnails = "";
        thumbnailFolder = "";
        indexLogging = "";
        indexLogFile = "";
        indexDocInfo = "";
        indexBookmarks = "";
        indexXMP = "";
        indexAnnotations = "";
        XMPFields = "";
        collectionDef = "";

        Response.Write("<!DOCTYPE html PUBLIC \"-//W3C//DTD XHTML 1.0 Transitional//EN\" \"http://www.w3.org/TR/xhtml1/DTD/xhtml1-transitional.dtd\">");
        Response.Write("<html xmlns=\"http://www.w3.org/1999/xhtml\" >");
        Response.Write("<head runat=\"server\">");
        Response.Write("<title>Collections</title>");
        Response.Write("<link rel=\"stylesheet\" type=\"text/css\" href=\"style.css\" title=\"1024px style\" media=\"screen,projection\" />");
        Response.Write("</head>");

        // Request[...] looks in the query string, form, cookies and server variables, so the id
        // can come from the link in collections.aspx or from a posted form.
        collectionid = Request["collectionid"];
        // These two are read only from the posted form, so query-string values with the same names
        // have no effect.
        string commupdate = Request.Form["collectionupdate"];
        string commdelete = Request.Form["collectiondelete"];
        string apphome = System.Web.HttpContext.Current.Server.MapPath("collections.aspx");
        // Cutting at "/collections.aspx" leaves the application folder without a trailing
        // separator.
        apphome = apphome.Substring(0, apphome.IndexOf("/collections.aspx"));
        collectionDef = apphome + "/collections" + "/" + collectionid + "/config_" + collectionid + ".xml";
        // Accepts the id only when it names a direct child of the collections folder. For example,
        // id 3 has parent .../collections and passes, while ../config or a/b resolves to another
        // parent and fails. TrimEnd lets an id like 3/ still resolve to the collection itself. An
        // empty or null id fails, because the trimmed path is then the collections folder and its
        // parent is the application folder.
        if (Path.GetDirectoryName(Path.GetFullPath(apphome + "/collections/" + collectionid).TrimEnd('/')) != Path.GetFullPath(apphome + "/collections"))
        {
            Response.Write("<SCRIPT>alert('Error - collectionid is not valid');</SCRIPT>");
            Response.End();
        }

        // Any posted collectiondelete field counts, even an empty one; Response.End then stops the
        // page before the update branch.
        if (commdelete != null)
        {
            deleteCollection(collectionid);
            Response.Write("<script>alert(\"Collection Deleted\"); parent.location=\"main.aspx?mode=collections\";</script>");
            Response.End();
        }
        // A missing or empty collectionupdate field means a plain view. Otherwise the form is
        // checked and saved, and the config is read back in both outcomes, so after a rejected
        // update the fields present in the file show the stored values.
        if (commupdate == null || commupdate == "")
        {
            getConfig();
        }
        else
        {
            if (doUpdate())
            {
                getConfig();
                Response.Write("<SCRIPT>alert('Collection Updated');</SCRIPT>");
            }
            else
                getConfig();
        }

    }

    /// <summary>
    /// Deletes everything under collections/&lt;id&gt; recursively, config included. It relies on
    /// Page_Load having checked the id first, and Directory.Delete throws if the folder does not
    /// exist.
    /// </summary>
    private void deleteCollection(string collectionid)
    {
        string apphome = System.Web.HttpContext.Current.Server.MapPath("collections.aspx");
        apphome = apphome.Substring(0, apphome.IndexOf("/collections.aspx"));
        string path = apphome + "/collections" + "/" + collectionid;
        System.IO.Directory.Delete(path, true);
    }

    /// <summary>
    /// Copies the posted form into the fields and checks that every listed folder exists, as well
    /// as the index folder and, when thumbnails are ticked, the thumbnail folder. For the first
    /// missing folder it writes an alert and returns false, leaving the file unchanged. Otherwise
    /// it writes every field into the config, saves it and returns true.
    /// </summary>
    private bool doUpdate()
    {
        //get the form values
        collectionName = Request.Form["collectionName"];
        indexFolder = Request.Form["indexFolder"];
        // The id is read again from the form; collectionDef was already built from the request id,
        // so within this method this value is only echoed in debug output.
        collectionid = Request.Form["collectionid"];
        collectionDescription = Request.Form["collectionDescription"];
        folderPaths = Request.Form["folderPaths"];

        filePattern = Request.Form["filePattern"];
        indexBatchSize = Request.Form["indexBatchSize"];
        resultsPerPage = Request.Form["resultsPerPage"];
        // A checkbox is posted only when ticked, so whether its field is present decides "true" or
        // "false".
        alwaysOptimize = (Request.Form["alwaysOptimize"] != null) ? "true" : "false";
        checkDeleted = (Request.Form["checkDeleted"] != null) ? "true" : "false";
        XSLFile = Request.Form["XSLFile"];
        thumbnails = (Request.Form["thumbnails"] != null) ? "true" : "false";
        thumbnailFolder = Request.Form["thumbnailFolder"];
        indexLogging = (Request.Form["indexLogging"] != null) ? "true" : "false";
        indexLogFile = Request.Form["indexLogFile"];
        indexDocInfo = (Request.Form["indexDocInfo"] != null) ? "true" : "false";
        indexBookmarks = (Request.Form["indexBookmarks"] != null) ? "true" : "false";
        indexXMP = (Request.Form["indexXMP"] != null) ? "true" : "false";
        indexAnnotations = (Request.Form["indexAnnotations"] != null) ? "true" : "false";
        XMPFields = Request.Form["XMPFields"];

        // Textarea lines become ';'-separated and a trailing ';' is dropped, e.g.
        // "C:\a\r\nC:\b\r\n" becomes "C:\a;C:\b". An empty list splits into one empty entry, which
        // fails the existence check below.
        folderPaths = folderPaths.Replace("\r\n", ";").TrimEnd(';');
        string[] arrFolders = folderPaths.Split(';');
        for (int i = 0; i < arrFolders.Length; i++)
        {
            if (!System.IO.Directory.Exists(arrFolders[i]))
            {
                // JavaScriptStringEncode escapes quotes and backslashes so that a Windows path
                // stays inside the alert's string literal.
                Response.Write("<script>alert('Folder Path " + HttpUtility.JavaScriptStringEncode(arrFolders[i]) + " Does Not Exist');</script>");
                return false;
            }
        }

        // The index folder has to exist already; nothing here creates it.
        if (!System.IO.Directory.Exists(indexFolder))
        {
            Response.Write("<script>alert('Index Folder " + HttpUtility.JavaScriptStringEncode(indexFolder) + " Does Not Exist');</script>");
            return false;
        }
        // The thumbnail folder is checked only when the thumbnails box was ticked.
        if (thumbnails == "true" && !System.IO.Directory.Exists(thumbnailFolder))
        {
            Response.Write("<script>alert('Thumbnail Folder " + HttpUtility.JavaScriptStringEncode(thumbnailFolder) + " Does Not Exist');</script>");
            return false;
        }


        if (debug)
        {
            Response.Write("<BR>collectionName:" + collectionName);
            Response.Write("<BR>indexFolder:" + indexFolder + ":");
            Response.Write("<BR>collectionid:" + collectionid + ":");
            Response.Write("<BR>folderPaths:" + folderPaths + ":");
            Response.Write("<BR>filePattern:" + filePattern + ":");
            Response.Write("<BR>indexBatchSize:" + indexBatchSize + ":");
            Response.Write("<BR>alwaysOptimize:" + alwaysOptimize + ":");
            Response.Write("<BR>checkDeleted:" + checkDeleted + ":");
            Response.Write("<BR>XSLFile:" + XSLFile + ":");
            Response.Write("<BR>thumbnails:" + thumbnails + ":");
            Response.Write("<BR>thumbnailFolder:" + thumbnailFolder + ":");
            Response.Write("<BR>indexLogging:" + indexLogging + ":");
            Response.Write("<BR>indexLogFile:" + indexLogFile + ":");
            Response.Write("<BR>indexDocInfo:" + indexDocInfo + ":");
            Response.Write("<BR>indexXMP:" + indexXMP + ":");
            Response.Write("<BR>indexAnnotations:" + indexAnnotations + ":");
            Response.Write("<BR>XMPFields:" + XMPFields + ":");
        }

        //create config xml
        XmlDocument xmlDoc = new XmlDocument();
        // The existing config is loaded and edited in place, so elements not set here keep their
        // values; each element selected below must exist or setting InnerText throws.
        xmlDoc.Load(collectionDef);

        //Collection Name
        XmlNode node = xmlDoc.SelectSingleNode("/collection/collectionname");
        node.InnerText = collectionName;
        //Collection Description
        node = xmlDoc.SelectSingleNode("/collection/collectiondescription");
        node.InnerText = collectionDescription;
        //folder paths
        node = xmlDoc.SelectSingleNode("/collection/folderpaths");
        // folderPaths has no CRLF left at this point, so this Replace changes nothing more.
        node.InnerText = folderPaths.Replace("\r\n", ";");
        //XSL File
        node = xmlDoc.SelectSingleNode("/collection/xslfile");
        node.InnerText = XSLFile;
        //file pattern
        node = xmlDoc.SelectSingleNode("/collection/filepattern");
        node.InnerText = filePattern;
        //index folder
        node = xmlDoc.SelectSingleNode("/collection/indexfolder");
        node.InnerText = indexFolder;
        //index batch size
        node = xmlDoc.SelectSingleNode("/collection/indexbatchsize");
        node.InnerText = indexBatchSize;
        //results per page
        node = xmlDoc.SelectSingleNode("/collection/resultsperpage");
        node.InnerText = resultsPerPage;
        //always optimize
        node = xmlDoc.SelectSingleNode("/collection/alwaysoptimize");
        node.InnerText = alwaysOptimize;
        //check deleted
        node = xmlDoc.SelectSingleNode("/collection/checkdeleted");
        node.InnerText = checkDeleted;
        //thumbnails
        node = xmlDoc.SelectSingleNode("/collection/thumbnails");
        node.InnerText = thumbnails;
        //thumbnail folder
        node = xmlDoc.SelectSingleNode("/collection/thumbnailfolder");
        node.InnerText = thumbnailFolder;
        //indexLogging
        node = xmlDoc.SelectSingleNode("/collection/indexlogging");
        node.InnerText = indexLogging;
        //log file path
        node = xmlDoc.SelectSingleNode("/collection/indexlogfile");
        node.InnerText = indexLogFile;
        //indexDocInfo
        node = xmlDoc.SelectSingleNode("/collection/indexdocinfo");
        node.InnerText = indexDocInfo;
        //indexBookmarks
        node = xmlDoc.SelectSingleNode("/collection/indexbookmarks");
        node.InnerText = indexBookmarks;
        //indexAnnotations
        node = xmlDoc.SelectSingleNode("/collection/indexannotations");
        node.InnerText = indexAnnotations;
        //indexXMP
        node = xmlDoc.SelectSingleNode("/collection/indexxmp");
        node.InnerText = indexXMP;
        //XMP Fields
        node = xmlDoc.SelectSingleNode("/collection/xmpfields");
        // XMPFields is turned from lines into a ';' list only here and is not trimmed, so a
        // trailing newline leaves a trailing ';'.
        node.InnerText = XMPFields.Replace("\r\n", ";");

        //save document
        xmlDoc.Save(collectionDef);

        return true;

    }
    /// <summary>
    /// Copies each config element's text into its field. Single values overwrite the field only
    /// when the element has text. The ';' lists become one entry per line, and boolean elements set
    /// "checked" when their text is "true" in any letter case.
    /// </summary>
    private void getConfig()
    {
        //get the config xml
        XmlDocument xmlDoc = new XmlDocument();
        // collectionDef must already be set; Load throws if the file is missing, e.g. for an id
        // that passed the path check but has no folder.
        xmlDoc.Load(collectionDef);

        //Collection Name
        XmlNode xnode = xmlDoc.SelectSingleNode("/collection/collectionname/text()");
        if (xnode != null)
            collectionName = xnode.Value;

        //folder paths
        xnode = xmlDoc.SelectSingleNode("/collection/folderpaths/text()");
        if (xnode != null)
        {
            folderPaths = xnode.Value;
            // For example, "C:\a;C:\b" becomes "C:\a\nC:\b", the reverse of doUpdate's conversion
            // except that it uses "\n" rather than "\r\n".
            folderPaths = folderPaths.Replace(";", "\n");
        }
        else
        {
            // An empty or missing element clears the list, unlike the single-value fields, which
            // keep their earlier value.
            folderPaths = "";
        }

        //Collection Description
        xnode = xmlDoc.SelectSingleNode("/collection/collectiondescription/text()");
        if (xnode != null)
            collectionDescription = xnode.Value;
        //file pattern
        xnode = xmlDoc.SelectSingleNode("/collection/filepattern/text()");
        if (xnode != null)
            filePattern = xnode.Value;
        //index folder
        xnode = xmlDoc.SelectSingleNode("/collection/indexfolder/text()");
        if (xnode != null)
            indexFolder = xnode.Value;
        //index batch size
        xnode = xmlDoc.SelectSingleNode("/collection/indexbatchsize/text()");
        if (xnode != null)
            indexBatchSize = xnode.Value;
        //results per page
        xnode = xmlDoc.SelectSingleNode("/collection/resultsperpage/text()");
        if (xnode != null)
            resultsPerPage = xnode.Value;
        //XSL File
        xnode = xmlDoc.SelectSingleNode("/collection/xslfile/text()");
        if (xnode != null)
            XSLFile = xnode.Value;
        //thumbnail folder
        xnode = xmlDoc.SelectSingleNode("/collection/thumbnailfolder/text()");
        if (xnode != null)
            thumbnailFolder = xnode.Value;

        //XMP Fields
        xnode = xmlDoc.SelectSingleNode("/collection/xmpfields/text()");
        if (xnode != null)
        {
            XMPFields = xnode.Value;
            XMPFields = XMPFields.Replace(";", "\n");
        }
        else
        {
            XMPFields = "";
        }

        //indexLogFile indexlogfile
        xnode = xmlDoc.SelectSingleNode("/collection/indexlogfile/text()");
        if (xnode != null)
            indexLogFile = xnode.Value;
        //always optimize alwaysoptimize
        xnode = xmlDoc.SelectSingleNode("/collection/alwaysoptimize/text()");
        if (xnode != null)
        {
            // ToLower makes "True" or "TRUE" match as well. Any other value leaves the field as it
            // was: "" after the clearing in Page_Load, or "false" when doUpdate ran earlier in the
            // same request.
            if (xnode.Value.ToLower() == "true")
                alwaysOptimize = "checked";
        }
        //check deleted checkdeleted
        xnode = xmlDoc.SelectSingleNode("/collection/checkdeleted/text()");
        if (xnode != null)
        {
            if (xnode.Value.ToLower() == "true")
                checkDeleted = "checked";
        }
        //thumbnails thumbnails
        xnode = xmlDoc.SelectSingleNode("/collection/thumbnails/text()");
        if (xnode != null)
        {
            if (xnode.Value.ToLower() == "true")
                thumbnails = "checked";
        }
        //indexLogging indexlogging
        xnode = xmlDoc.SelectSingleNode("/collection/indexlogging/text()");
        if (xnode != null)
        {
            if (xnode.Value.ToLower() == "true")
                indexLogging = "checked";
        }
        //indexDocInfo indexdocinfo
        xnode = xmlDoc.SelectSingleNode("/collection/indexdocinfo/text()");
        if (xnode != null)
        {
            if (xnode.Value.ToLower() == "true")
                indexDocInfo = "checked";
        }
        //indexXMP indexxmp
        xnode = xmlDoc.SelectSingleNode("/collection/indexxmp/text()");
        if (xnode != null)
        {
            if (xnode.Value.ToLower() == "true")
                indexXMP = "checked";
        }
        //indexBookmarks indexbookmarks
        xnode = xmlDoc.SelectSingleNode("/collection/indexbookmarks/text()");
        if (xnode != null)
        {
            if (xnode.Value.ToLower() == "true")
                indexBookmarks = "checked";
        }
        //indexAnnotations indexannotations
        xnode = xmlDoc.SelectSingleNode("/collection/indexannotations/text()");
        if (xnode != null)
        {
            if (xnode.Value.ToLower() == "true")
                indexAnnotations = "checked";
        }
    }
}
