/*
 * Logs a session on by comparing the posted password with the admin password held in
 * config/tabuladx_config.xml. Page_Load finds the config, calls doGet to load the password, writes
 * the page head and then sets the session values that the other pages test. An empty stored
 * password lets every request in at once with LOGGEDIN "N", and a match sets both values to "Y".
 * Otherwise AUTHENTICATED becomes "N".
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Xml;

namespace tabuladx
{
    public partial class logon : System.Web.UI.Page
    {
        protected System.Web.UI.HtmlControls.HtmlForm form1;
        private String adminPassword = "";
        private String configDef = "";

        protected void Page_Load(object sender, EventArgs e)
        {
            string apphome = System.Web.HttpContext.Current.Server.MapPath("collections.aspx");
            apphome = apphome.Substring(0, apphome.IndexOf("/collections.aspx"));

            this.configDef = apphome + "/config/tabuladx_config.xml";

            doGet();

            Response.Write("<!DOCTYPE html PUBLIC \"-//W3C//DTD XHTML 1.0 Transitional//EN\" \"http://www.w3.org/TR/xhtml1/DTD/xhtml1-transitional.dtd\">");
            Response.Write("<html xmlns=\"http://www.w3.org/1999/xhtml\" >");
            Response.Write("<head runat=\"server\">");
            Response.Write("<title>Collections</title>");
            Response.Write("<link rel=\"stylesheet\" type=\"text/css\" href=\"style.css\" title=\"1024px style\" media=\"screen,projection\" />");
            Response.Write("</head>");

            String password = Request.Form["password"];
            // Response.End ends the request here, so the comparison below never runs when no
            // password is stored.
            if (adminPassword == "")
            {
                Session["AUTHENTICATED"] = "Y";
                Session["LOGGEDIN"] = "N";
                Response.Write("<SCRIPT>parent.location='main.aspx'</SCRIPT>");
                Response.End();
            }

            if (password == adminPassword)
            {
                Session["AUTHENTICATED"] = "Y";
                Session["LOGGEDIN"] = "Y";
                Response.Write("<SCRIPT>parent.location='main.aspx'</SCRIPT>");
                Response.End();
            }
            else
            {
                Session["AUTHENTICATED"] = "N";
                // The message is written only when a non-empty password was posted, so a first
                // visit with no form data shows no error.
                if ((password != "") && (password!=null))
                    Response.Write("<B>Incorrect Password</B>");
            }
        }

        private void doGet()
        {
            //get the config xml
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.Load(this.configDef);
            XmlNode node = xmlDoc.SelectSingleNode("/tabuladx/adminpassword");
            // The element must exist or reading InnerText throws; a non-empty value is passed
            // through Crypto.DecryptData with a fixed second argument before it is compared.
            if (node.InnerText == "")
                adminPassword = "";
            else
                adminPassword = Crypto.DecryptData(node.InnerText, "tdx1");
        }
    }
}
