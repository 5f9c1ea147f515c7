/*
 * Sets up a private copy of the site for a test. The constructor copies the repository's src tree
 * into a new temp folder, leaving the collections folders empty. Helpers read and write the
 * collection and indexer XML configs and run the indexer under mono. Start launches start.sh on a
 * free loopback port and polls until main.aspx answers, and Dispose stops that server and deletes
 * the whole temp root. Child processes get XDG_CONFIG_HOME pointed at this instance's AppData, and
 * the assembly attribute runs tests one at a time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace tabuladx.Tests
{
    /// <summary>
    /// A temporary copy of the built site (under a path with capitals), its indexer and, once
    /// Start is called, the site served by start.sh on a free loopback port.
    /// </summary>
    public class Site : IDisposable
    {
        /// <summary>
        /// Found once per test run by walking up from the test binaries' folder to the one holding
        /// tabuladx.slnx; src and start.sh are taken from there.
        /// </summary>
        public static readonly string Repo = FindRepo();
        /// <summary>
        /// A new GUID for each instance; Dir and AppData both live under it, so Dispose removes
        /// everything the instance made by deleting this one folder.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "TabulaDX_" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Changed by Move; every path helper reads it at call time, so they follow a move.
        /// </summary>
        public string Dir;
        public readonly string AppData;
        public string Url;
        /// <summary>
        /// Null until Start runs; Page and Post depend on it.
        /// </summary>
        public HttpClient Http;
        /// <summary>
        /// The start.sh process; it stays null unless Start was called, which is what Dispose
        /// checks.
        /// </summary>
        private Process server;

        public Site()
        {
            Dir = Path.Combine(Root, "Site");
            AppData = Path.Combine(Root, "AppData");
            Directory.CreateDirectory(AppData);
            Copy(Path.Combine(Repo, "src"), Dir);
        }

        static string FindRepo()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "tabuladx.slnx"))) dir = Path.GetDirectoryName(dir);
            return dir;
        }

        /// <summary>
        /// Recursive; a folder named collections at any depth is skipped, and every copied folder
        /// then gets an empty collections folder of its own.
        /// </summary>
        static void Copy(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string f in Directory.GetFiles(from)) File.Copy(f, Path.Combine(to, Path.GetFileName(f)));
            foreach (string d in Directory.GetDirectories(from))
                if (Path.GetFileName(d) != "collections") Copy(d, Path.Combine(to, Path.GetFileName(d)));
            Directory.CreateDirectory(Path.Combine(to, "collections"));
        }

        public void Move(string to)
        {
            // The target must not exist yet. Root is unchanged, so Dispose deletes the moved copy
            // only if the target lies under Root.
            Directory.Move(Dir, to);
            Dir = to;
        }

        public string Collection(string id)
        {
            return Path.Combine(Dir, "collections", id);
        }

        public string ConfigFile(string id)
        {
            return Path.Combine(Collection(id), "config_" + id + ".xml");
        }

        public string Get(string id, string xpath)
        {
            // The xpath is relative to the collection element, as in "schedule/scheduletype"; a
            // missing node gives null, and a found node's text is trimmed.
            XmlDocument doc = new XmlDocument();
            doc.Load(ConfigFile(id));
            XmlNode node = doc.SelectSingleNode("/collection/" + xpath);
            return node == null ? null : node.InnerText.Trim();
        }

        public void Set(string id, string element, string value)
        {
            // The element must already exist: otherwise SelectSingleNode returns null and the
            // assignment throws. The file is reloaded and rewritten on every call.
            XmlDocument doc = new XmlDocument();
            doc.Load(ConfigFile(id));
            doc.SelectSingleNode("/collection/" + element).InnerText = value;
            doc.Save(ConfigFile(id));
        }

        /// <summary>Sets one of the indexer's settings in bin/tabuladx.exe.config.</summary>
        public void Setting(string name, string value)
        {
            // Finds the setting by its name attribute anywhere in the file and replaces the text
            // of its value child; as with Set, the setting must already be there.
            string file = Path.Combine(Dir, "bin", "tabuladx.exe.config");
            XmlDocument doc = new XmlDocument();
            doc.Load(file);
            doc.SelectSingleNode("//setting[@name='" + name + "']/value").InnerText = value;
            doc.Save(file);
        }

        /// <summary>
        /// Start info shared by Index and Start(); shell execute has to be off for the stream
        /// redirection and the environment overrides to apply.
        /// </summary>
        ProcessStartInfo Start(string file, string args)
        {
            ProcessStartInfo psi = new ProcessStartInfo(file, args);
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            // Sends the child processes' per-user config into this instance's AppData; LANG gives
            // them a UTF-8 locale.
            psi.EnvironmentVariables["XDG_CONFIG_HOME"] = AppData;
            psi.EnvironmentVariables["LANG"] = "C.UTF-8";
            return psi;
        }

        /// <summary>Runs mono bin/tabuladx.exe with the arguments; returns the exit code and the output.</summary>
        public Tuple<int, string> Index(string args)
        {
            using (Process p = Process.Start(Start("mono", Path.Combine(Dir, "bin", "tabuladx.exe") + " " + args)))
            {
                // Output and error are joined into one string, standard output first; the exit
                // code is read only after WaitForExit.
                string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                p.WaitForExit();
                return Tuple.Create(p.ExitCode, output);
            }
        }

        /// <summary>Makes the demo collection over the folder demo and returns that folder.</summary>
        public string Demo()
        {
            // Fails the test at once if setupdemo exits with anything but 0.
            Assert.Equal(0, Index("/op=setupdemo").Item1);
            return Path.Combine(Dir, "demo");
        }

        public void Start()
        {
            // Binding to port 0 lets the OS pick a free loopback port; the listener is stopped
            // straight away so that start.sh can take the port.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            server = Process.Start(Start("bash", Path.Combine(Repo, "start.sh") + " " + port + " " + Dir));
            Url = "http://127.0.0.1:" + port + "/";
            // The cookie container keeps the session from logon.aspx across requests. With
            // redirects off, a test sees a 302 itself.
            Http = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer(), AllowAutoRedirect = false });
            Http.Timeout = TimeSpan.FromSeconds(100);
            // Up to 120 tries, 500 ms apart, so about a minute plus request time. Refused
            // connections during startup surface as AggregateException from Result and are
            // swallowed, and only a 200 counts as started.
            for (int i = 0; i < 120; i++)
            {
                try
                {
                    if (Http.GetAsync(Url + "main.aspx").Result.StatusCode == HttpStatusCode.OK) return;
                }
                catch (AggregateException) { }
                Thread.Sleep(500);
            }
            throw new Exception("The site did not start");
        }

        public string Page(string path)
        {
            // Blocks until done; a non-success status throws, wrapped in an AggregateException by
            // Result.
            return Http.GetStringAsync(Url + path).Result;
        }

        public string Post(string path, params string[] fields)
        {
            var form = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>>();
            // Fields alternate name and value, so ("action", "update", "licensekey", "X") gives
            // two pairs; an odd count throws on the last name. The body is returned whatever the
            // status.
            for (int i = 0; i < fields.Length; i += 2) form.Add(new System.Collections.Generic.KeyValuePair<string, string>(fields[i], fields[i + 1]));
            return Http.PostAsync(Url + path, new FormUrlEncodedContent(form)).Result.Content.ReadAsStringAsync().Result;
        }

        /// <summary>Waits up to a minute for the collection's status.</summary>
        public void WaitFor(string id, string status)
        {
            // Reads the status from the config file, not from the site, every 500 ms for up to 120
            // tries; the Assert then reports the last status seen.
            for (int i = 0; i < 120 && Get(id, "collectionstatus") != status; i++) Thread.Sleep(500);
            Assert.Equal(status, Get(id, "collectionstatus"));
        }

        public void Dispose()
        {
            if (server != null)
            {
                // Sends SIGTERM through kill and waits up to 10 seconds for start.sh to exit.
                Process.Start("kill", "-TERM " + server.Id).WaitForExit();
                server.WaitForExit(10000);
            }
            // An IOException while deleting, such as one from a file still open, is ignored and
            // leaves the folder behind.
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }

        /// <summary>Writes a PDF with the text (a form feed starts a new page), and optionally a title, bookmark, annotation and XMP packet.</summary>
        public static void Pdf(string path, string text, string title = null, string bookmark = null, string annotation = null, string xmp = null)
        {
            // Parent folders are made first, so callers can name a file in a folder that does not
            // exist yet.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            Document doc = new Document();
            using (FileStream stream = new FileStream(path, FileMode.Create))
            {
                PdfWriter writer = PdfWriter.GetInstance(doc, stream);
                // The XMP packet and the title are set before Open, since iText writes the
                // document's metadata when it opens.
                if (xmp != null) writer.XmpMetadata = Encoding.UTF8.GetBytes(xmp);
                if (title != null) doc.AddTitle(title);
                doc.Open();
                // One page per form-feed-separated piece: "a\fb" gives two pages. iText ignores
                // NewPage on a still-empty page, so the first call adds no blank page.
                foreach (string page in text.Split('\f'))
                {
                    doc.NewPage();
                    doc.Add(new Paragraph(page));
                }
                // Adds a top-level outline entry whose destination fits the page to the window.
                if (bookmark != null) new PdfOutline(writer.RootOutline, new PdfDestination(PdfDestination.FIT), bookmark);
                // A closed text annotation titled Note in a fixed rectangle from 100 to 200 on
                // both axes.
                if (annotation != null) writer.AddAnnotation(PdfAnnotation.CreateText(writer, new Rectangle(100, 100, 200, 200), "Note", annotation, false, null));
                doc.Close();
            }
        }
    }
}
