/// <summary>
/// Shows and saves an admin settings page for the license key, the admin password and the index
/// user's name and password, all kept in an XML config file. Page_Load first sends sessions not
/// marked as signed in to the logon page. It then resolves the config path, writes the page head
/// and copies the posted form values into the public fields. On an update post it saves those
/// fields to the file, checks the key and reloads the fields from the file; otherwise it only loads
/// and checks. Each password uses its own key string, and doUpdate and doGet must use the same one.
/// </summary>
public class configuration : System.Web.UI.Page
{
    public string appDir;

    public string productVersion = "1.12.80708.01";
    public string configDef;
    public string licenseKey;
    public string adminPassword;
    public string indexUsername;
    public string indexUserPassword;
    public string keyMessage;

    protected void Page_Load(object sender, System.EventArgs e)
    {
        if (((string)Session["AUTHENTICATED"]) != "Y")
        {
            Response.Write("<SCRIPT>parent.location='main.aspx?mode=logon'</SCRIPT>");
            // Response.End stops the request here, so nothing below runs for a session that lacks
            // the signed-in flag.
            Response.End();
        }

        string apphome = System.Web.HttpContext.Current.Server.MapPath("collections.aspx");
        // MapPath gives the physical path of collections.aspx; cutting at its file name leaves the
        // application folder, which holds the config folder.
        apphome = apphome.Substring(0, apphome.IndexOf("/collections.aspx"));
        configDef = apphome + @"/config/tabuladx_config.xml";

        /************ WRITE *************/
        Response.Write("<!DOCTYPE html PUBLIC \"-//W3C//DTD XHTML 1.0 Transitional//EN\" \"http://www.w3.org/TR/xhtml1/DTD/xhtml1-transitional.dtd\">");
        Response.Write("<html xmlns=\"http://www.w3.org/1999/xhtml\" >");
        Response.Write("<head runat=\"server\">");
        Response.Write("<title>Collections</title>");
        Response.Write("<link rel=\"stylesheet\" type=\"text/css\" href=\"style.css\" title=\"1024px style\" media=\"screen,projection\" />");
        Response.Write("</head>");
        /************ WRITE *************/

        // get APP config to edit
        licenseKey = Request.Form["licensekey"];
        adminPassword = Request.Form["adminpassword"];
        indexUsername = Request.Form["indexusername"];
        indexUserPassword = Request.Form["indexuserpassword"];

        // The update branch saves before it reloads, so the fields end up holding what the file
        // now contains, decrypted. Validation sees the posted key, which doUpdate has just
        // written.
        if (Request.Form["action"] == "update")
        {
            doUpdate();
            doValidate();
            doGet();
        }
        else
        {
            doGet();
            doValidate();
        }
    }

    private void doValidate()
    {
        tabuladx.license.KeyValidate(this.licenseKey, ref this.keyMessage);
    }

    private void doUpdate()
    {
        // Update License Key
        System.Xml.XmlDocument selectedXmlDoc = new System.Xml.XmlDocument();
        selectedXmlDoc.XmlResolver = null;
        selectedXmlDoc.Load(configDef);

        // Each node must exist in the file; otherwise SelectSingleNode returns null and setting
        // InnerText throws.
        System.Xml.XmlNode selectedXmlNode = selectedXmlDoc.SelectSingleNode("/tabuladx/licensekey");
        selectedXmlNode.InnerText = licenseKey;

        // Update Admin Password
        selectedXmlNode = selectedXmlDoc.SelectSingleNode("/tabuladx/adminpassword");
        // An empty password is stored as empty text rather than encrypted, which also keeps it
        // away from Crypto, since Crypto rejects zero-length input. A null value, as from an
        // unposted field, is not equal to "" and reaches EncryptData, which throws.
        if (adminPassword == "")
        { selectedXmlNode.InnerText = ""; }
        else
        { selectedXmlNode.InnerText = tabuladx.Crypto.EncryptData(adminPassword, "tdx1");}

        // Update Index Username
        selectedXmlNode = selectedXmlDoc.SelectSingleNode("/tabuladx/indexusername");
        selectedXmlNode.InnerText = indexUsername;

        // Update Index User Password
        selectedXmlNode = selectedXmlDoc.SelectSingleNode("/tabuladx/indexuserpassword");
        if (indexUserPassword == "")
        { selectedXmlNode.InnerText = ""; }
        else
        { selectedXmlNode.InnerText = tabuladx.Crypto.EncryptData(indexUserPassword, "tdx2");}

        selectedXmlDoc.Save(configDef);

        Response.Write("<script>alert('Settings Updated');</script>");
    }

    private void doGet()
    {
        System.Xml.XmlDocument selectedXmlDoc = new System.Xml.XmlDocument();
        selectedXmlDoc.XmlResolver = null;
        selectedXmlDoc.Load(configDef);

        System.Xml.XmlNode selectedXmlNode = selectedXmlDoc.SelectSingleNode("/tabuladx/licensekey");
        licenseKey = selectedXmlNode.InnerText;

        selectedXmlNode = selectedXmlDoc.SelectSingleNode("/tabuladx/adminpassword");

        // Empty text means no password was saved, so it is not decrypted. With a key string other
        // than the one doUpdate used, decryption throws or gives different text.
        if (selectedXmlNode.InnerText == "")
        { adminPassword = ""; }
        else
        { adminPassword = tabuladx.Crypto.DecryptData(selectedXmlNode.InnerText, "tdx1"); }

        selectedXmlNode = selectedXmlDoc.SelectSingleNode("/tabuladx/indexusername");
        indexUsername = selectedXmlNode.InnerText;

        selectedXmlNode = selectedXmlDoc.SelectSingleNode("/tabuladx/indexuserpassword");
        if (selectedXmlNode.InnerText == "")
        { indexUserPassword = ""; }
        else
        { indexUserPassword = tabuladx.Crypto.DecryptData(selectedXmlNode.InnerText, "tdx2"); }
    }

}
