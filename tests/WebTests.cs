/*
 * Drives the site over HTTP against one shared server. WebSite starts it once, and xunit gives
 * that same instance to every test in WebTests, so settings, collections and the signed-in session
 * carry over from test to test. Helpers create collections through createcollection.aspx, build
 * PDF folders and run the indexer to completion. Other helpers send parallel requests from
 * separate signed-in clients and count open file handles through /proc. Search parses search.aspx
 * output as XML, and tests that change shared settings put them back.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Xml;
using SearchBlackBox.Luca.Analysis.Standard;
using SearchBlackBox.Luca.Documents;
using SearchBlackBox.Luca.Index;
using Xunit;

namespace tabuladx.Tests
{
    /// <summary>
    /// Starts the server in its constructor, so IClassFixture builds a running site once for the
    /// class; Site.Dispose stops it afterwards.
    /// </summary>
    public class WebSite : Site
    {
        public WebSite()
        {
            Start();
        }
    }

    public class WebTests : IClassFixture<WebSite>
    {
        readonly WebSite site;

        public WebTests(WebSite site)
        {
            this.site = site;
            // Runs before every test. With the admin password blank, as SettingsAndLogOn leaves
            // it, this request signs the shared client in, and the other tests rely on that.
            site.Page("logon.aspx");
        }

        string AppConfig(string element)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(Path.Combine(site.Dir, "config", "tabuladx_config.xml"));
            // Reads the site-wide config fresh on each call; the element must exist, or InnerText
            // throws.
            return doc.SelectSingleNode("/tabuladx/" + element).InnerText.Trim();
        }

        /// <summary>Creates a collection through createcollection.aspx and returns its id.</summary>
        string NewCollection()
        {
            // Read before the request, since creating the collection advances this value by one;
            // the page's message must name this same id.
            string id = AppConfig("nextcollectionid");
            Assert.Contains("Collection " + id + " created", site.Page("createcollection.aspx"));
            return id;
        }

        /// <summary>A new collection over a folder of PDFs, one a text, indexed by the indexer.</summary>
        string Indexed(params string[] texts)
        {
            string id = NewCollection();
            string folder = Path.Combine(site.Root, "Docs" + id);
            // Texts become doc0.pdf, doc1.pdf and so on in Docs<id> under Root, outside the site
            // folder. The indexer runs to completion and must exit with 0 before the id is
            // returned.
            for (int i = 0; i < texts.Length; i++) Site.Pdf(Path.Combine(folder, "doc" + i + ".pdf"), texts[i]);
            site.Set(id, "folderpaths", folder);
            Assert.Equal(0, site.Index("/id=" + id + " /op=index").Item1);
            return id;
        }

        /// <summary>Fetches the pages at once, each for a signed-in visitor of its own.</summary>
        string[] AtOnce(params string[] paths)
        {
            // Each client has its own cookie container and so its own session. They sign in one
            // after another, then all requests go out together, and WhenAll returns the bodies in
            // the order of paths.
            HttpClient[] visitors = paths.Select(p => new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() })).ToArray();
            foreach (HttpClient visitor in visitors) visitor.GetStringAsync(site.Url + "logon.aspx").Wait();
            return System.Threading.Tasks.Task.WhenAll(paths.Select((p, i) => visitors[i].GetStringAsync(site.Url + p))).Result;
        }

        /// <summary>How many files under the folder the processes here hold open or mapped.</summary>
        static int OpenFiles(string folder)
        {
            // Lists every process's open descriptors and memory maps, hiding permission errors,
            // and counts the lines that name a file under the folder. grep -c prints 0 when
            // nothing matches, and the trailing slash keeps a sibling folder with a longer name
            // from counting.
            System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo("bash", "-c \"(ls -l /proc/*/fd; cat /proc/*/maps) 2>/dev/null | grep -c '" + folder + "/'\"");
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            using (System.Diagnostics.Process p = System.Diagnostics.Process.Start(psi))
            {
                string count = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return Convert.ToInt32(count.Trim());
            }
        }

        XmlDocument Search(string query)
        {
            XmlDocument doc = new XmlDocument();
            // LoadXml throws if the page is not well-formed XML, so an HTML error page fails the
            // test here.
            doc.LoadXml(site.Page("search.aspx?" + query));
            return doc;
        }

        /// <summary>
        /// The root's 302 stays visible only because the shared client does not follow redirects.
        /// main.aspx then frames the page named by its mode, or the collection list when no mode is
        /// given.
        /// </summary>
        [Fact]
        public void OpenTheSiteAndTheShell()
        {
            HttpResponseMessage root = site.Http.GetAsync(site.Url).Result;
            Assert.Equal(HttpStatusCode.Found, root.StatusCode);
            Assert.EndsWith("main.aspx", root.Headers.Location.ToString());
            Assert.Contains("src=\"editcollection.aspx?collectionid=3\"", site.Page("main.aspx?mode=editcollection&collectionid=3"));
            Assert.Contains("src=\"collections.aspx\"", site.Page("main.aspx"));
        }

        [Fact]
        public void SignedOutVisitorsGoToLogOnAndDocumentationNeedsSignIn()
        {
            // A client without cookies is sent to logon by script on every admin page,
            // documentation included.
            HttpClient stranger = new HttpClient();
            foreach (string page in new[] { "collections.aspx", "createcollection.aspx", "editcollection.aspx?collectionid=1",
                "indexcollection.aspx?collectionid=1", "admin_SV.aspx", "documentation.aspx" })
                Assert.Contains("parent.location='main.aspx?mode=logon'", stranger.GetStringAsync(site.Url + page).Result);
            Assert.Contains("<h3>Search it</h3>", site.Page("documentation.aspx"));
        }

        [Fact]
        public void SettingsAndLogOn()
        {
            try
            {
                // All four settings are posted at once. The invalid key is stored anyway, with the
                // site reporting trial mode, and each password is stored encrypted under its own
                // key and decrypts back to what was sent.
                string page = site.Post("admin_SV.aspx", "action", "update", "licensekey", "ABC-123", "adminpassword", "Secret1",
                    "indexusername", "indexer", "indexuserpassword", "Idx2");
                Assert.Contains("The licence key is not valid. This is a trial, limited to 50 documents.", page);
                Assert.Equal("ABC-123", AppConfig("licensekey"));
                Assert.Equal("Secret1", Crypto.DecryptData(AppConfig("adminpassword"), "tdx1"));
                Assert.Equal("Idx2", Crypto.DecryptData(AppConfig("indexuserpassword"), "tdx2"));

                // A separate client, so the wrong-password attempt leaves the shared session
                // alone.
                HttpClient visitor = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() });
                Func<string, string> logon = password => visitor.PostAsync(site.Url + "logon.aspx",
                    new FormUrlEncodedContent(new[] { new System.Collections.Generic.KeyValuePair<string, string>("password", password) })).Result.Content.ReadAsStringAsync().Result;
                Assert.Contains("<B>Incorrect Password</B>", logon("wrong"));
                Assert.Contains("main.aspx?mode=logon", visitor.GetStringAsync(site.Url + "collections.aspx").Result);
                Assert.Contains("parent.location='main.aspx'", logon("Secret1"));
                Assert.Contains("<th>Collection Name</th>", visitor.GetStringAsync(site.Url + "collections.aspx").Result);
            }
            finally
            {
                // Runs even when an assert fails. It blanks every setting so that the other tests,
                // which share this site and sign in without a password, keep working.
                site.Post("admin_SV.aspx", "action", "update", "licensekey", "", "adminpassword", "", "indexusername", "", "indexuserpassword", "");
            }
            Assert.Contains("No licence key has been entered.", site.Page("admin_SV.aspx"));
        }

        [Fact]
        public void CreateListEditAndDeleteACollection()
        {
            string id = NewCollection();
            string dir = site.Collection(id);
            // Creation makes these four subfolders inside the collection folder.
            foreach (string sub in new[] { "temp", "indexlog", "index", "thumbnails" }) Assert.True(Directory.Exists(Path.Combine(dir, sub)));
            Assert.Equal(Convert.ToInt32(id) + 1, Convert.ToInt32(AppConfig("nextcollectionid")));
            // The index folder is stored as a full path inside the collection folder.
            Assert.Equal(dir + "/index", site.Get(id, "indexfolder"));
            // A config without a document count is listed too.
            site.Set(id, "numdocuments", "");
            Assert.Contains("collectionid=" + id + ">Collection " + id + "</a></td><td>Created</td>", site.Page("collections.aspx"));

            Assert.Contains("name=\"indexFolder\" size=\"60\" value=\"" + dir + "/index\"", site.Page("editcollection.aspx?collectionid=" + id));
            // Names and values alternate, so form[7] is the folderPaths value, which is swapped
            // below. Two folders on separate lines are saved joined by ';', and thumbnails, a
            // checkbox left out of the post, is saved as false.
            string[] form = { "collectionid", id, "collectionName", "Reports", "collectionDescription", "Yearly", "folderPaths", site.Root + "\r\n" + site.Dir,
                "filePattern", "*.pdf", "indexFolder", dir + "/index", "indexBatchSize", "5", "resultsPerPage", "7", "XSLFile", "search.xsl",
                "thumbnailFolder", dir + "/thumbnails", "indexLogFile", "log.txt", "XMPFields", "urn:a:b,c\r\nurn:d:e,f", "checkDeleted", "on",
                "indexXMP", "on", "collectionupdate", "Update" };
            string updated = site.Post("editcollection.aspx?collectionid=" + id, form);
            Assert.Contains("alert('Collection Updated')", updated);
            Assert.Contains("name=\"checkDeleted\" checked", updated);
            Assert.Equal(site.Root + ";" + site.Dir, site.Get(id, "folderpaths"));
            Assert.Equal("urn:a:b,c;urn:d:e,f", site.Get(id, "xmpfields"));
            Assert.Equal("Reports|7|false|true", site.Get(id, "collectionname") + "|" + site.Get(id, "resultsperpage") + "|" + site.Get(id, "thumbnails") + "|" + site.Get(id, "indexxmp"));

            form[7] = "/no/such/Bob's Folder";
            Assert.Contains("alert('Folder Path /no/such/Bob\\u0027s Folder Does Not Exist')", site.Post("editcollection.aspx?collectionid=" + id, form));
            Assert.Equal(site.Root + ";" + site.Dir, site.Get(id, "folderpaths"));

            // Visitors editing two collections at once each see their own.
            string other = NewCollection();
            // 48 concurrent edits alternate the two ids. Even indexes ask for id, renamed Reports
            // above, and odd ones ask for other, which keeps its default name "Collection <id>".
            string[] pages = AtOnce(Enumerable.Range(0, 48).Select(i => "editcollection.aspx?collectionid=" + (i % 2 == 0 ? id : other)).ToArray());
            for (int i = 0; i < pages.Length; i++)
                Assert.Contains("name=\"collectionName\" size=\"60\" value=\"" + (i % 2 == 0 ? "Reports" : "Collection " + other) + "\"", pages[i]);

            // Without a collectionid the delete is refused, and the earlier collection's folder
            // stays in place.
            Assert.Contains("collectionid is not valid", site.Post("editcollection.aspx", "collectiondelete", "Delete"));
            Assert.True(Directory.Exists(dir));
            Assert.Contains("Collection Deleted", site.Post("editcollection.aspx?collectionid=" + id, "collectionid", id, "collectiondelete", "Delete"));
            Assert.False(Directory.Exists(dir));
        }

        [Fact]
        public void IndexNowAndClearNow()
        {
            string id = NewCollection();
            string folder = Path.Combine(site.Root, "Now" + id);
            Site.Pdf(Path.Combine(folder, "a.pdf"), "narwhal");
            site.Set(id, "folderpaths", folder);
            // Indexing from the page runs in the background, so the test polls the config status
            // rather than the page. The page also says the index credentials under Settings are
            // blank, as SettingsAndLogOn leaves them.
            string page = site.Page("indexcollection.aspx?collectionid=" + id + "&indexaction=indexnow");
            Assert.Contains("Index Collection Initiated", page);
            Assert.Contains("the index username and password under Settings are blank", page);
            site.WaitFor(id, "Indexed");
            // A single hit shows that the background run indexed the new PDF.
            Assert.Equal("1", Search("collectionid=" + id + "&query=narwhal").SelectSingleNode("//hits").InnerText);
            Assert.Contains("Clear Collection Initiated", site.Page("indexcollection.aspx?collectionid=" + id + "&indexaction=clearnow"));
            site.WaitFor(id, "Cleared");
            // Clearing resets the stored document count to 0.
            Assert.Equal("0", site.Get(id, "numdocuments"));
        }

        [Fact]
        public void ScheduleAndDatePicker()
        {
            string id = NewCollection();
            string form = site.Page("indexcollection.aspx?collectionid=" + id);
            // The form opens calendar.aspx in a popup, and the calendar writes the picked date
            // back into the form's scheduledate field.
            Assert.Contains("window.open('calendar.aspx'", form);
            Assert.Contains("getElementsByName('scheduledate')[0].value = d", site.Page("calendar.aspx"));

            // One job file per collection, written under this site's AppData.
            string task = Path.Combine(site.AppData, "Tasks", "TabulaDX_" + id + "_SCHEDULE.job");
            Assert.Contains("Schedule Updated", site.Post("indexcollection.aspx", "collectionid", id, "indexaction", "save",
                "scheduletype", "daily", "scheduledate", "", "hour", "9", "minute", "30", "ampm", "PM"));
            // The config keeps the hour, minute and AM/PM apart, while the job file gets a 24-hour
            // trigger, so 9:30 PM becomes 21:30. The job runs the indexer with this collection's
            // id.
            Assert.Equal("daily|9|30|PM", site.Get(id, "schedule/scheduletype") + "|" + site.Get(id, "schedule/schedulehour") + "|" +
                site.Get(id, "schedule/scheduleminute") + "|" + site.Get(id, "schedule/scheduleampm"));
            string saved = File.ReadAllText(task);
            Assert.Contains("Parameters: /id=\"" + id + "\" /op=index", saved);
            Assert.Contains("Trigger: Daily at 21:30", saved);
            // 12 PM is noon and 12 AM midnight.
            foreach (string[] noonAndMidnight in new[] { new[] { "PM", "12:30" }, new[] { "AM", "00:30" } })
            {
                site.Post("indexcollection.aspx", "collectionid", id, "indexaction", "save",
                    "scheduletype", "daily", "scheduledate", "", "hour", "12", "minute", "30", "ampm", noonAndMidnight[0]);
                Assert.Contains("Trigger: Daily at " + noonAndMidnight[1], File.ReadAllText(task));
            }

            // Schedule type none removes the job file.
            site.Post("indexcollection.aspx", "collectionid", id, "indexaction", "save", "scheduletype", "none", "scheduledate", "", "hour", "9", "minute", "30", "ampm", "PM");
            Assert.False(File.Exists(task));
        }

        [Fact]
        public void SearchPagesHighlightsAndStatuses()
        {
            // Two of the three documents contain zebra; with one result per page, the first page
            // ends at result 1.
            string id = Indexed("zebra stripes", "zebra crossing", "giraffe");
            site.Set(id, "resultsperpage", "1");
            XmlDocument first = Search("collectionid=" + id + "&query=zebra");
            Assert.Equal("2", first.SelectSingleNode("//hits").InnerText);
            Assert.Equal("1", first.SelectSingleNode("//resultend").InnerText);
            // Matched words come back wrapped in B elements inside highlight.
            Assert.NotNull(first.SelectSingleNode("//result/highlight/B[.='zebra']"));
            // The response opens with an XML declaration followed by a stylesheet instruction
            // naming search.xsl.
            Assert.IsType<XmlDeclaration>(first.FirstChild);
            Assert.Contains("href=\"search.xsl\"", first.FirstChild.NextSibling.OuterXml);
            // A request's own index folder or stylesheet outside the site is not taken.
            XmlDocument own = Search("collectionid=" + id + "&query=zebra&indexdirectory=" + Uri.EscapeDataString(site.Root) + "&xslfile=nosuch.xsl");
            Assert.Equal("2", own.SelectSingleNode("//hits").InnerText);
            Assert.Contains("href=\"search.xsl\"", own.FirstChild.NextSibling.OuterXml);
            // resultstart=2 returns the second hit as row 2, with an upath that differs from the
            // first page's.
            XmlDocument second = Search("collectionid=" + id + "&query=zebra&resultstart=2");
            Assert.Equal("2", second.SelectSingleNode("//result/row").InnerText);
            Assert.NotEqual(first.SelectSingleNode("//upath").InnerText, second.SelectSingleNode("//upath").InnerText);

            // No query gives status blank, and no collection id gives error. A malformed query
            // returns the parser's message with its quotes HTML-encoded.
            Assert.Equal("blank", Search("collectionid=" + id).SelectSingleNode("//searchstatus").InnerText);
            Assert.Equal("error", Search("query=zebra").SelectSingleNode("//searchstatus").InnerText);
            Assert.Contains("Cannot parse &#39;zebra AND (&#39;", site.Page("search.aspx?collectionid=" + id + "&query=zebra+AND+("));
            // Terms without an operator match either word, so all three documents count: two with
            // zebra plus one with giraffe.
            Assert.Equal("3", Search("collectionid=" + id + "&query=zebra+giraffe").SelectSingleNode("//hits").InnerText);
            // Every search, also one that ends early, closes the index.
            Assert.Equal(0, OpenFiles(site.Get(id, "indexfolder")));

            // Searches of two collections at once each read their own.
            string other = Indexed("zebra");
            // 16 concurrent searches alternate the two collections. Even ones expect the two zebra
            // hits of id, and odd ones the single document of other.
            string[] pages = AtOnce(Enumerable.Range(0, 16).Select(i => "search.aspx?query=zebra&collectionid=" + (i % 2 == 0 ? id : other)).ToArray());
            for (int i = 0; i < pages.Length; i++) Assert.Contains("<hits>" + (i % 2 == 0 ? 2 : 1) + "</hits>", pages[i]);

            // Titles, highlights and other fields keep their markup characters as text.
            string marked = NewCollection();
            // Writes straight into the index, without the indexer: create=false opens the index
            // already in the new collection's folder and adds one document. Text fields are
            // tokenized and stored, while Keyword fields are stored whole.
            IndexWriter writer = new IndexWriter(site.Get(marked, "indexfolder"), new StandardAnalyzer(), false);
            Document doc = new Document();
            doc.Add(Field.Text("contents", "Q&A <draft> okapi"));
            doc.Add(Field.Text("title", "Q&A <draft>"));
            doc.Add(Field.Keyword("path", "/x/Q&A.pdf"));
            doc.Add(Field.Keyword("project", "R&D"));
            writer.AddDocument(doc);
            writer.Close();
            // resultfields picks which stored fields each result carries. InnerText must give back
            // the original &, < and > characters, neither read as markup nor escaped twice.
            XmlNode result = Search("collectionid=" + marked + "&query=okapi&resultfields=highlight,path,title,project").SelectSingleNode("//result");
            Assert.Equal("Q&A <draft> okapi|Q&A <draft>|R&D", result["highlight"].InnerText + "|" + result["title"].InnerText + "|" + result["project"].InnerText);

        }

        [Fact]
        public void DefaultOperatorAndFromWebConfig()
        {
            // A second Site with its own copy, server and port, so editing its web.config leaves
            // the shared site alone; using stops the server and deletes the copy.
            using (Site other = new Site())
            {
                string config = Path.Combine(other.Dir, "web.config");
                // Turns the blank defaultOperator into AND before the server starts.
                File.WriteAllText(config, File.ReadAllText(config).Replace("key=\"defaultOperator\" value=\"\"", "key=\"defaultOperator\" value=\"AND\""));
                string demo = other.Demo();
                // Only b.pdf holds both words, so AND gives 1 hit, where matching either word, as
                // the shared site does, would give 2.
                Site.Pdf(Path.Combine(demo, "a.pdf"), "zebra stripes");
                Site.Pdf(Path.Combine(demo, "b.pdf"), "zebra giraffe");
                other.Index("/id=demo /op=index");
                other.Start();
                XmlDocument result = new XmlDocument();
                result.LoadXml(other.Page("search.aspx?collectionid=demo&query=zebra+giraffe"));
                Assert.Equal("1", result.SelectSingleNode("//hits").InnerText);
            }
        }

        [Fact]
        public void SearchRefusesAnIndexPastTheTrialLimit()
        {
            string id = NewCollection();
            IndexWriter writer = new IndexWriter(site.Get(id, "indexfolder"), new StandardAnalyzer(), false);
            // The bound is inclusive, so the loop adds trialMaxDocs + 1 documents, one past the
            // limit. With the 50-document trial the settings page reports, that makes the 51 in
            // the message.
            for (int i = 0; i <= license.trialMaxDocs; i++)
            {
                Document doc = new Document();
                doc.Add(Field.Text("contents", "okapi"));
                writer.AddDocument(doc);
            }
            writer.Close();
            XmlDocument result = Search("collectionid=" + id + "&query=okapi");
            Assert.Equal("Trial License : Maximum Number of Documents Exceeded (51)", result.SelectSingleNode("//message").InnerText);
        }

        [Fact]
        public void RenderDocumentThumbnailAndLog()
        {
            string id = Indexed("pangolin");
            XmlNode hit = Search("collectionid=" + id + "&query=pangolin").SelectSingleNode("//result");
            // The hit's stored path goes to render.aspx as it is, and the first four bytes
            // returned are checked against the PDF signature.
            byte[] pdf = site.Http.GetByteArrayAsync(site.Url + "render.aspx?doc=" + hit.SelectSingleNode("path").InnerText).Result;
            Assert.Equal("%PDF", System.Text.Encoding.ASCII.GetString(pdf, 0, 4));
            // The thumbnail is served as JPEG and decodes to an image 100 pixels wide.
            HttpResponseMessage img = site.Http.GetAsync(site.Url + "render.aspx?img=" + hit.SelectSingleNode("thumbnailpath").InnerText).Result;
            Assert.Equal("image/jpeg", img.Content.Headers.ContentType.MediaType);
            using (System.Drawing.Image jpeg = System.Drawing.Image.FromStream(img.Content.ReadAsStreamAsync().Result))
                Assert.Equal(100, jpeg.Width);
            // The collections page links each collection's latest log through render.aspx?txt=.
            // The lazy regex takes the first such link after this collection's entry, which must
            // equal the config's lastlogfile.
            string log = Regex.Match(site.Page("collections.aspx"), "collectionid=" + id + ">.*?render.aspx\\?txt=([^']*)'").Groups[1].Value;
            Assert.Equal(site.Get(id, "lastlogfile"), log);
            Assert.Contains("Process Start Time", site.Page("render.aspx?txt=" + Uri.EscapeDataString(log)));

            // Files outside the collections' folders are not sent.
            string outside = Path.Combine(site.Root, "Outside");
            // The PDF and the GIF copied from a real thumbnail are valid files, so only their
            // location can make render.aspx refuse them.
            Site.Pdf(Path.Combine(outside, "a.pdf"), "pangolin");
            File.WriteAllText(Path.Combine(outside, "a.txt"), "private");
            File.Copy(Path.Combine(site.Collection(id), "thumbnails", "doc0.pdf.0.gif"), Path.Combine(outside, "a.gif"));
            // Each query becomes, for example, doc=<escaped Outside path>/a.pdf; every one must be
            // refused with a message naming that path.
            foreach (string query in new[] { "doc=a.pdf", "txt=a.txt", "img=a.gif" })
                Assert.Contains("Could not render " + outside, site.Page("render.aspx?" + query.Replace("=", "=" + Uri.EscapeDataString(outside + "/"))));
            // A bare name outside every folder is refused too, and its & is HTML-encoded in the
            // message.
            Assert.Contains("Could not render Q&amp;A draft.pdf", site.Page("render.aspx?doc=" + Uri.EscapeDataString("Q&A draft.pdf")));
        }

        [Fact]
        public void CryptoRoundTrip()
        {
            // The same text under different keys gives different ciphertext, and decrypting with
            // the encrypting key returns the non-ASCII text unchanged.
            string secret = Crypto.EncryptData("pässword 1", "tdx1");
            Assert.NotEqual(secret, Crypto.EncryptData("pässword 1", "tdx2"));
            Assert.Equal("pässword 1", Crypto.DecryptData(secret, "tdx1"));
        }
    }
}
