/*
 * Answers a search request for one collection with an XML document, headed by a stylesheet
 * instruction unless the stylesheet is "xml". Page_Load gathers settings from the application
 * config, the request and the collection's config file, then checks the license and that the index
 * opens. It parses the query against the contents field and writes one page of hits, each with the
 * fields named in resultfields. Failures go through doError, which replaces the output with an XML
 * error document and ends the response. The searcher is kept in a field so Page_Unload can close
 * it.
 */
using System;
using System.Text;
using System.Xml;
using SearchBlackBox.Luca.Analysis;
using SearchBlackBox.Luca.Analysis.Standard;
using SearchBlackBox.Luca.QueryParsers;
using SearchBlackBox.Luca.Documents;
using SearchBlackBox.Luca.Search;
using SearchBlackBox.Luca.Search.Highlight;
using SearchBlackBox.Luca.Index;
using SearchBlackBox.Luca.Store;
using System.IO;
using System.Configuration;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using tabuladx;

public partial class search : System.Web.UI.Page
{
    private string query = null;

    private string collectionid = null;

    private string resultfields = null;

    private string sortorder = null;

    /// <summary>
    /// Number of hits for the query; stays 0 when the query is blank.
    /// </summary>
    private int hitcount = 0;
    /// <summary>
    /// 1-based number of the first result on the page; resultend is the last one, inclusive.
    /// </summary>
    private int resultstart = 1;
    private int resultend;
    /// <summary>
    /// Static, so one analyzer instance is shared by every request for highlighting.
    /// </summary>
    private static Analyzer analyzer = new StandardAnalyzer();
    private string xslFile = "";
    private string indexDirectory = "";
    private string thumbNailsString = "";
    /// <summary>
    /// True only when the thumbnails setting is "true" in any letter case.
    /// </summary>
    private bool thumbNailsBool = false;

    /// <summary>
    /// Set from the license check; a trial license caps the number of documents in the index.
    /// </summary>
    private bool isTrial = true;
    private string collectiondescription = "";

    /// <summary>
    /// Default page size, overridden by the collection config and then by the request.
    /// </summary>
    private int resultsPerPage = 10;


    //configuration parameters - see config file
    private static int generatedTitleLength = 50;
    /// <summary>
    /// These statics are shared by all requests, and each request reassigns them from the
    /// application settings in Page_Load.
    /// </summary>
    private static int highlightMaxDocBytesToAnalyze = 100000;
    private static int highlightNumFragments = 2;
    private static string highlightDelimiter = "...";
    private static int highlightLength = 200;
    private static string defaultOperator = "";


    /// <summary>
    /// resultfields split on commas. Names are matched exactly, so a name with surrounding spaces
    /// falls through to the generic branch.
    /// </summary>
    private string[] resultfieldsArray;

    private IndexSearcher searcher;

    protected void Page_Load(object sender, EventArgs e)
    {

        string resultdoc;
        // settingName records which setting is being read, so the error message names the one that
        // failed. Convert.ToInt32 turns a missing setting into 0 rather than failing.
        string settingName="";


		try
		{
            settingName = "generatedTitleLength"; 
            generatedTitleLength = Convert.ToInt32(ConfigurationManager.AppSettings["generatedTitleLength"]);

            settingName = "highlightMaxDocBytesToAnalyze"; 
            highlightMaxDocBytesToAnalyze = Convert.ToInt32(ConfigurationManager.AppSettings["highlightMaxDocBytesToAnalyze"]);

            settingName = "highlightNumFragments"; 
            highlightNumFragments = Convert.ToInt32(ConfigurationManager.AppSettings["highlightNumFragments"]);

            settingName = "highlightDelimiter"; 
            highlightDelimiter = ConfigurationManager.AppSettings["highlightDelimiter"];

            settingName = "highlightLength"; 
            highlightLength = Convert.ToInt32(ConfigurationManager.AppSettings["highlightLength"]);

            settingName = "defaultOperator"; 
            defaultOperator = ConfigurationManager.AppSettings["defaultOperator"];

            settingName = "resultstart";
            // An unparseable resultstart falls back to 1 in its own catch, so it never reaches the
            // configuration error below.
            if (Request["resultstart"] != null)
            {
                try
                {
                    resultstart = Convert.ToInt32(Request["resultstart"]);
                }
                catch (Exception)
                {
                    resultstart = 1;
                }
            }
		}
		catch (Exception ce)
		{
            doError("Error Processing Configuration Settings : " + settingName, ":" + ce.Message);
		}
 
        //we must have a collectionid 
        query = Request["query"];
        if ((query == null) || (query == ""))
        {
            query = "";
        }

        resultfields = Request["resultfields"];
        if ((resultfields == null) || (resultfields == ""))
        {
            // Fields returned when the request names none.
            resultfields = "highlight,path,title,thumbnailpath,pages";
        }

        collectionid = Request["collectionid"];
        if ((collectionid == null) || (collectionid == ""))	doError("Error - collectionid has not been supplied", "");

        sortorder = Request["sortorder"];


        //open the collection config file and retrieve its properties
        //xslFile, indexDirectory

        lookupCollectionDetails();



        // Request values are read after the collection config, so those that pass these checks
        // override it.
        try
        {
            // A stylesheet must be a file of the site ("xml": none) and an index a folder under collections.
            if (Request["xslFile"] != null && (Request["xslfile"].ToLower() == "xml" || File.Exists(Server.MapPath(Request["xslfile"])))) xslFile = Request["xslfile"];
            if (Request["indexDirectory"] != null && Path.GetFullPath(Request["indexdirectory"]).StartsWith(Server.MapPath("collections") + "/")) indexDirectory = Request["indexdirectory"];

            if (Request["thumbnails"] != null) thumbNailsString = Request["thumbnails"];
            // A non-numeric resultsPerPage throws here and ends in the error document.
            if (Request["resultsPerPage"] != null) resultsPerPage = Convert.ToInt32(Request["resultsPerPage"]);

        }
        catch (Exception)
        {
            doError("Error obtaining collection properties", "");
        }

        if (thumbNailsString.ToLower() == "true")
        {
            thumbNailsBool = true;
        }
        else thumbNailsBool = false;

        string key_status = "";

        // A key that KeyValidate rejects marks the request as trial.
        isTrial = !license.KeyValidate(doGetLicenseKey(),ref key_status);

        try
        {
            // Opening and closing a reader first turns a missing or unreadable index into a
            // readable message instead of a failure inside the search.
            IndexReader doctest;
            doctest = IndexReader.Open(indexDirectory);
            doctest.Close();
        }
        catch (Exception ec)
        {
            Response.Write("<BR>" + "Access Problem" + "<BR>" + HttpUtility.HtmlEncode(ec.Message));
            Response.Write("<BR><BR>*** This may be due to the web application not running with sufficient privilege or the index files have been deleted ***");
            Response.Write("<BR><BR>*** Please ensure that the application is running with integrated authentication or with a more privileged anonymous user configuration ***");
            Response.End();
        }


        //for trial version check that max docs is not exceeded
        if (isTrial == true)
        {
            //count index
            IndexReader doctest;
            doctest = IndexReader.Open(indexDirectory);
            // The trial cap compares MaxDoc with license.trialMaxDocs before any search runs.
            if ( doctest.MaxDoc() > license.trialMaxDocs)
            {
                doError("Trial License : Maximum Number of Documents Exceeded (" + doctest.MaxDoc() + ")", "");
            }
            doctest.Close();
        }


        resultfieldsArray = resultfields.Split(',');

        Hits hits = null;
        Query q = null;
        // Opened for every request, even with a blank query, and closed in Page_Unload.
        searcher = new IndexSearcher(indexDirectory);

        if (query != "")
        {
            try
            {
                // Terms without a field search contents. When defaultOperator is "AND" the parser
                // is switched with SetOperator(1); otherwise it keeps its default.
                QueryParser qp = new QueryParser("contents", new SearchBlackBox.Luca.Analysis.Standard.StandardAnalyzer());
                if (defaultOperator == "AND") qp.SetOperator(1);

                q = qp.Parse(query);
            }
            catch (Exception exe)
            {
                // A query that fails to parse gets its message and stack trace written, encoded,
                // in place of the XML, and the response ends.
                Response.Write(HttpUtility.HtmlEncode(exe.Message));
                Response.Write(HttpUtility.HtmlEncode(exe.StackTrace));
                Response.End();

            }
            hits = searcher.Search(q);

            hitcount = hits.Length();
        }
        else
        {
            hitcount = 0;
        }

        // Worked example: with 25 hits and 10 per page, resultstart 21 gives resultend 30, clamped
        // to 25, so rows 21 to 25 are returned. resultstart 40 is past the hits and restarts at 1.
        if (resultstart > hitcount) resultstart = 1;   //error handling in case someone has entered a weird URL for pagination
        if (resultstart < 1) resultstart = 1;          //error handling in case someone has entered a weird URL for pagination

        resultend = resultstart + resultsPerPage -1;   //always return a page of results

        if (resultend > hitcount) resultend = hitcount; //in case not ehough docs to return
        



		// Clears anything written so far, so the response holds only the XML document.
		Response.Clear();
		Response.ContentType = "text/xml";

		resultdoc = "<?xml version=\"1.0\" encoding=\"utf-8\"?>";

		// "xml" in any letter case means raw XML with no stylesheet instruction. The href is
		// escaped because the file name can come from the request.
		if (xslFile.ToLower() != "xml")
			resultdoc += "<?xml-stylesheet type=\"text/xsl\" href=\"" + System.Security.SecurityElement.Escape(xslFile) + "\" ?>";


		//split the resultfields and build resultdoc from them
		resultdoc += "<searchresults>";

		resultdoc += "<search>";
		resultdoc += "<collectionid>" + System.Security.SecurityElement.Escape(collectionid) + "</collectionid>";
        resultdoc += "<collectiondescription>" + System.Security.SecurityElement.Escape(collectiondescription) + "</collectiondescription>";
		resultdoc += "<query>" + System.Security.SecurityElement.Escape( query) + "</query>";
		resultdoc += "<resultfields>" + System.Security.SecurityElement.Escape(resultfields) + "</resultfields>";

		resultdoc += "<resultstart>" + resultstart + "</resultstart>";
		resultdoc += "<resultend>" + resultend + "</resultend>";

        resultdoc += "<resultsperpage>" + resultsPerPage.ToString() + "</resultsperpage>";

		resultdoc += "<sortorder>" + System.Security.SecurityElement.Escape(sortorder) + "</sortorder>";
        resultdoc += "<thumbnails>" + System.Security.SecurityElement.Escape(thumbNailsString) + "</thumbnails>";
		resultdoc += "<indexdirectory>" + System.Security.SecurityElement.Escape(indexDirectory) + "</indexdirectory>";

		resultdoc += "<xslfile>" + System.Security.SecurityElement.Escape(xslFile) + "</xslfile>";
		resultdoc += "</search>";

		resultdoc += "<hits>" + hitcount + "</hits>";

        // A blank query ends here with status blank and no results element.
        if (query == "")
        {
            resultdoc += "<searchstatus>blank</searchstatus>";
            resultdoc += "</searchresults>";
            Response.Write(resultdoc);
            Response.End();
        }

        // Reached only with no hits: resultstart was clamped to at most hitcount, so it exceeds
        // hitcount only when hitcount is 0.
        if (resultstart > hitcount)
        {
            resultdoc += "<searchstatus>nomoreresults</searchstatus>";
            resultdoc += "</searchresults>";
            Response.Write(resultdoc);
            Response.End();
        }

		
		resultdoc += "<searchstatus>success</searchstatus>";

		resultdoc += "<results>";
        SearchBlackBox.Luca.Documents.Document doc;

        // hits is zero-based, so the loop runs from resultstart-1 to resultend-1, and row reports
        // the 1-based number.
        for (int n = resultstart -1 ; n < resultend; n++)
		{
			resultdoc += "<result>";

            doc = hits.Doc(n);
             

			resultdoc += "<row>" + (n + 1) + "</row>";

			for (int r = 0; r < resultfieldsArray.Length; r++)
			{
				if (resultfieldsArray[r] == "path")
				{
					// The stored path goes out twice: URL-encoded in path, and in upath with
					// ampersands removed and XML-escaped.
					resultdoc += "<path>" + HttpUtility.UrlEncode(doc.Get(resultfieldsArray[r])) + "</path>";
                    resultdoc += "<upath>" + System.Security.SecurityElement.Escape(doc.Get(resultfieldsArray[r]).Replace("&","")) + "</upath>";
				}
				else if (resultfieldsArray[r] == "highlight")
				{
					resultdoc += "<highlight>" + highlight(doc,q) + "</highlight>";
				}
                else if (resultfieldsArray[r] == "thumbnailpath")
                {
                    // Written only when thumbnails are enabled, so a requested thumbnailpath may
                    // be absent from a result.
                    if (thumbNailsBool)
                        resultdoc += "<thumbnailpath>" + HttpUtility.UrlEncode(doc.Get(resultfieldsArray[r])) + "</thumbnailpath>";
                }
                else if (resultfieldsArray[r] == "title")
                {
                    string val = doc.Get(resultfieldsArray[r]);
                    // A title that is null, empty or a single space is replaced by the start of
                    // contents, e.g. its first 50 characters when generatedTitleLength is 50 and
                    // contents is longer.
                    if ((val == "") || (val == " ") || (val == null))
                    {
                        if (doc.Get("contents").Length > generatedTitleLength) val = doc.Get("contents").Substring(0, generatedTitleLength);
                        else val = doc.Get("contents");

                    }
                    resultdoc += "<" + resultfieldsArray[r] + ">" + System.Security.SecurityElement.Escape(val) + "</" + resultfieldsArray[r] + ">";

                }

                else
                {
                    string val = doc.Get(resultfieldsArray[r]);
                    // Fields with an empty value are left out of the result.
                    if (val != "")
                    { 
                        // EncodeLocalName turns any requested field name into a valid element
                        // name; for example, a space becomes _x0020_.
                        string fieldName = XmlConvert.EncodeLocalName(resultfieldsArray[r]);
                        resultdoc += "<" + fieldName + ">" + System.Security.SecurityElement.Escape(val) + "</" + fieldName + ">";
                    }
                }

			}
			resultdoc += "</result>";

		}

		resultdoc += "</results>";

		resultdoc += "</searchresults>";

		// The whole document is built as one string and written in a single call.
		Response.Write(resultdoc);

		Response.End();
    }

    /// <summary>Closes the index searcher, also when the response ended early or a step threw.</summary>
    protected void Page_Unload(object sender, EventArgs e)
    {
        if (searcher != null) searcher.Close();
    }

    /// <summary>
    /// Scores fragments of the stored contents against the query. The text is tokenized with the
    /// shared analyzer and cut into fragments of highlightLength, analyzing up to
    /// highlightMaxDocBytesToAnalyze. The best highlightNumFragments fragments are joined with
    /// highlightDelimiter.
    /// </summary>
    private static string highlight(Document doc, Query query)
    {
        Highlighter highlighter = new Highlighter(new QueryScorer(query));

        highlighter.SetTextFragmenter(new SimpleFragmenter(highlightLength));

        string text = doc.Get("contents");

        TokenStream tokenStream = analyzer.TokenStream("contents", new StringReader(text));

        highlighter.SetMaxDocBytesToAnalyze(highlightMaxDocBytesToAnalyze);

        string result = highlighter.GetBestFragments(tokenStream, text, highlightNumFragments, highlightDelimiter);

        return result;

    }

    /// <summary>
    /// Replaces all output with an XML error document, using the same stylesheet rule as Page_Load,
    /// and ends the response, so callers never continue past it. The message is written into its
    /// element as given.
    /// </summary>
    private void doError(string message, string trace)
    {

        Response.Clear();
        Response.ContentType = "text/xml";

        string resultdoc = "<?xml version=\"1.0\" encoding=\"utf-8\"?>";
        if (xslFile.ToLower() != "xml")
            resultdoc += "<?xml-stylesheet type=\"text/xsl\" href=\"" + System.Security.SecurityElement.Escape(xslFile) + "\" ?>";

        resultdoc += "<searchresults>";

        resultdoc += "<searchstatus>error</searchstatus>";
        resultdoc += "<message>" + message + "</message>";
        resultdoc += "<hits>0</hits>";

        resultdoc += "</searchresults>";
        Response.Write(resultdoc);
        Response.End();
    }

	/// <summary>
	/// Fills indexDirectory, xslFile, thumbnails, description and page size from the collection's
	/// config file. Missing elements leave the empty defaults, and a missing resultsperpage keeps
	/// the current value.
	/// </summary>
	private void lookupCollectionDetails()
	{
		indexDirectory = "";
		xslFile = "";

		string servpath = Server.MapPath("search.aspx");
        servpath = servpath.Substring(0, servpath.IndexOf("/search.aspx"));

		string collectionsRoot = Path.GetFullPath(servpath + "/collections/");
		string collectiondef = servpath + "/collections/" + collectionid + "/config_" + collectionid + ".xml";

		// An id such as ../x resolves outside the collections root and is rejected; the comparison
		// ignores letter case.
		if (!Path.GetFullPath(collectiondef).StartsWith(collectionsRoot, StringComparison.OrdinalIgnoreCase))
			doError("Error - collectionid is not valid", "");

		indexDirectory = "";
        thumbNailsString= "";
		
        XmlDocument doc = new XmlDocument();
        doc.Load(collectiondef);

        XmlNode lupNode = null;

        // The first XPath is absolute and the rest are relative; from the document node, both
        // forms select the same collection children.
        lupNode = doc.SelectSingleNode("/collection/indexfolder/text()");
        if (lupNode != null) indexDirectory = lupNode.Value;

        lupNode = doc.SelectSingleNode("collection/xslfile/text()");
        if (lupNode != null) xslFile = lupNode.Value;

        lupNode = doc.SelectSingleNode("collection/thumbnails/text()");
        if (lupNode != null) thumbNailsString = lupNode.Value;

        lupNode = doc.SelectSingleNode("collection/collectiondescription/text()");

        if (lupNode != null)
        {
            collectiondescription = lupNode.Value;
        }
        else
        {
            collectiondescription = "";
        }

        lupNode = doc.SelectSingleNode("collection/resultsperpage/text()");

        if (lupNode != null)
        {
            // A non-numeric value throws here, outside any catch in this method.
            resultsPerPage = Convert.ToInt32(lupNode.Value);
        }

        doc = null;

	}

    /// <summary>
    /// Reads the license key from the site-wide config, finding the site root by cutting
    /// /collections.aspx off that page's mapped path.
    /// </summary>
    private string doGetLicenseKey()
    {

        string servpath, configdef;

        servpath = HttpContext.Current.Server.MapPath("collections.aspx");
        servpath = servpath.Substring(0, servpath.IndexOf("/collections.aspx"));

        configdef = servpath + "/config/tabuladx_config.xml";

        XmlDocument doc = new XmlDocument();
        doc.Load(configdef);

        XmlNode lupNode = doc.SelectSingleNode("/tabuladx/licensekey");

        return lupNode.InnerText;

    }

    /// <summary>
    /// Drops characters that XML 1.0 does not allow, and also the five markup characters; for
    /// example, "a&lt;b&amp;c" plus a control character becomes "abc". The builder's capacity and
    /// maximum are both the input length, which the output never exceeds.
    /// </summary>
    public static string stripSpecialXMLCharacters(string s)
    {
        if (s == "") return s;

        StringBuilder builder = new StringBuilder(s.Length, s.Length);

        char[] chars = s.ToCharArray();

        if (string.IsNullOrEmpty(s))
        {
            return string.Empty;
        }
        else
        {

            for (int i = 0; i < chars.Length; i++)
            {
                switch (chars[i])
                {
                    // The acceptable characters are ‘\t’ ‘\n’ ‘\r’, #x20 through #xD7FF, 
                    // #xE000 through #xFFFD, and #x10000 through #x10FFFF.
                    case '\t':
                    case '\n':
                    case '\r':
                        builder.Append(chars[i]);
                        break;

                    default:

                        // A char is 16 bits, so the third range can never hold. Surrogate halves
                        // 0xD800 to 0xDFFF fail the first two ranges and are dropped, which
                        // removes characters beyond the basic plane.
                        if ((chars[i] < 0x20 || chars[i] > 0xD7FF) &&
                            (chars[i] < 0xE000 || chars[i] > 0xFFFD) &&
                            (chars[i] < 0x10000 || chars[i] > 0x10FFFF))
                        {
                            break;
                        }
                        // Characters that are valid XML but have markup meaning are removed rather
                        // than escaped.
                        switch (chars[i])
                        {
                            case '<':
                            case '>':
                            case '&':
                            case '"':
                            case '\'':
                                break;
                            default:
                                builder.Append(chars[i]);
                                break;
                        }
                        break;
                }
            }

            return builder.ToString();


        }
    }
}
