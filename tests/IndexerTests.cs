/*
 * Tests the indexer through xUnit. Most tests build a temporary site with the Site helper, run the
 * indexer with a command line, and check the pair it returns: Item1 against exit codes and Item2
 * for output text. They then read the collection's index back through Find. The other tests reach
 * indexer members directly through the extern alias: argument parsing, XMP field mapping and
 * checkFile. Those tests set tabuladxcl's static fields themselves, so the values stay in place
 * until something resets them.
 */
extern alias indexer;
using System;
using System.IO;
using System.Linq;
using SearchBlackBox.Luca.Analysis.Standard;
using SearchBlackBox.Luca.Documents;
using SearchBlackBox.Luca.Index;
using SearchBlackBox.Luca.QueryParsers;
using SearchBlackBox.Luca.Search;
using Xunit;
using Arguments = indexer::CommandLine.Utility.Arguments;
using tabuladxcl = indexer::indexer.tabuladxcl;
using xmpIndex = indexer::indexer.index;

namespace tabuladx.Tests
{
    public class IndexerTests
    {
        /// <summary>The paths that a query finds in the collection's index.</summary>
        static string[] Find(Site site, string id, string query)
        {
            // The index folder is read from the collection's definition. The query is parsed
            // against "contents" with StandardAnalyzer, so a bare word matches body text and a
            // field:word form matches another field.
            IndexSearcher searcher = new IndexSearcher(site.Get(id, "indexfolder"));
            Hits hits = searcher.Search(new QueryParser("contents", new StandardAnalyzer()).Parse(query));
            // Only file names are kept, in score order, so a result list loses folders and ranking
            // detail.
            string[] paths = Enumerable.Range(0, hits.Length()).Select(i => Path.GetFileName(hits.Doc(i).Get("path"))).ToArray();
            searcher.Close();
            return paths;
        }

        [Fact]
        public void IndexFindsPdfsMakesThumbnailsAndSkipsUnreadable()
        {
            using (Site site = new Site())
            {
                string demo = site.Demo();
                Site.Pdf(Path.Combine(demo, "Reports", "Alpha.pdf"), "The zebra report");
                // This file has a .pdf name but no PDF content, so extraction of it fails.
                File.WriteAllText(Path.Combine(demo, "broken.pdf"), "not a pdf");
                // A folder path that can't be read is skipped.
                site.Set("demo", "folderpaths", demo + ";" + Path.Combine(site.Root, "Missing"));
                // The run still exits 0 with a folder skipped and a file skipped.
                var run = site.Index("/id=demo /op=index");
                Assert.Equal(0, run.Item1);
                Assert.Contains("Could not open folder  : " + Path.Combine(site.Root, "Missing"), run.Item2);
                Assert.Contains("Error Processing " + Path.Combine(demo, "broken.pdf") + " : skipping file", run.Item2);
                Assert.Equal(new[] { "Alpha.pdf" }, Find(site, "demo", "zebra"));
                Assert.Equal("Indexed", site.Get("demo", "collectionstatus"));
                // The broken file is not counted, so the count is 1.
                Assert.Equal("1", site.Get("demo", "numdocuments"));
                // The thumbnail mirrors the PDF's place under the folder path, in the thumbnail folder.
                Assert.True(File.Exists(Path.Combine(site.Collection("demo"), "thumbnails", "Reports", "Alpha.pdf.0.gif")));
                Assert.True(File.Exists(site.Get("demo", "lastlogfile")));
            }
        }

        [Fact]
        public void ReindexKeepsOneEntryAndPurgesDeletedFiles()
        {
            using (Site site = new Site())
            {
                string demo = site.Demo();
                // The ampersand and apostrophe put XML and quoting characters into an indexed
                // path.
                string a = Path.Combine(demo, "R&D's a.pdf"), b = Path.Combine(demo, "b.pdf");
                Site.Pdf(a, "first lemur");
                Site.Pdf(b, "second lemur");
                // The first run indexes both files.
                site.Index("/id=demo /op=index");
                Site.Pdf(a, "first okapi");
                // Written a second before the next run starts, so that run's index time covers it.
                System.Threading.Thread.Sleep(1000);
                File.Delete(b);
                var run = site.Index("/id=demo /op=index");
                // Only a changed after the first run's index time, so only a is reported as
                // updated.
                Assert.Contains("UPDATE : File:" + a, run.Item2);
                // One hit for either word shows that a's old "lemur" entry was replaced, not kept
                // beside the new one, and that the deleted b was purged.
                Assert.Equal(new[] { "R&D's a.pdf" }, Find(site, "demo", "okapi OR lemur"));
                var again = site.Index("/id=demo /op=index");
                // Nothing changed since the second run, so a is reported as not updated.
                Assert.Contains("NO UPDATE : File:" + a, again.Item2);
            }
        }

        [Fact]
        public void ClearAndOptimize()
        {
            using (Site site = new Site())
            {
                Site.Pdf(Path.Combine(site.Demo(), "a.pdf"), "tapir");
                site.Index("/id=demo /op=index");
                var optimize = site.Index("/id=demo /op=optimize");
                Assert.Equal(0, optimize.Item1);
                Assert.Contains("Optimizing Collection demo", optimize.Item2);
                // Lucene 4.8 writes one .si file per segment, so a single one means the optimize
                // left one segment.
                Assert.Single(Directory.GetFiles(site.Get("demo", "indexfolder"), "*.si"));
                Assert.Single(Find(site, "demo", "tapir"));
                // Clear exits 0, and the index can still be opened and searched afterwards,
                // yielding no hits.
                Assert.Equal(0, site.Index("/id=demo /op=clear").Item1);
                Assert.Empty(Find(site, "demo", "tapir"));
                Assert.Equal("Cleared", site.Get("demo", "collectionstatus"));
                Assert.Equal("0", site.Get("demo", "numdocuments"));
            }
        }

        [Fact]
        public void SetupDemoAndAdjustDemoAfterTheSiteMoves()
        {
            using (Site site = new Site())
            {
                // With no demo definition yet, adjustdemo exits 1.
                var none = site.Index("/op=adjustdemo");
                Assert.Equal(1, none.Item1);
                Assert.Contains("No demo collection", none.Item2);
                // After site.Demo() the definition holds the values that setupDemo writes.
                Site.Pdf(Path.Combine(site.Demo(), "a.pdf"), "wombat");
                Assert.Equal("Demo", site.Get("demo", "collectionname"));
                Assert.Equal("Created", site.Get("demo", "collectionstatus"));
                Assert.Equal(Path.Combine(site.Dir, "demo"), site.Get("demo", "folderpaths"));

                // The equality checks after the move hold only if adjustdemo rewrote the stored
                // paths under the site's new folder.
                site.Move(Path.Combine(site.Root, "Moved"));
                Assert.Equal(0, site.Index("/op=adjustdemo").Item1);
                Assert.Equal(Path.Combine(site.Dir, "demo"), site.Get("demo", "folderpaths"));
                Assert.Equal(Path.Combine(site.Collection("demo"), "thumbnails"), site.Get("demo", "thumbnailfolder"));
                // The PDF moved with the site, so indexing from the new paths finds it.
                Assert.Equal(0, site.Index("/id=demo /op=index").Item1);
                Assert.Equal(new[] { "a.pdf" }, Find(site, "demo", "wombat"));
            }
        }

        [Theory]
        [InlineData("1")]
        [InlineData("2")]
        public void EachTextEngineAndTheDebugSetting(string engine)
        {
            using (Site site = new Site())
            {
                // Each case picks one engine for A and sets B to "0".
                site.Setting("ExtractEngineA", engine);
                site.Setting("ExtractEngineB", "0");
                site.Setting("Debug", "True");
                string demo = site.Demo();
                // Range(10, 12) gives 12 names, 10.pdf to 21.pdf. All have two digits, so ordinal
                // sorting keeps that same order for the comparison below.
                string[] names = Enumerable.Range(10, 12).Select(i => i + ".pdf").ToArray();
                foreach (string name in names)
                    Site.Pdf(Path.Combine(demo, name), "first line ends with walnut\nalmond starts the second line\fpecan on the next café page");
                var run = site.Index("/id=demo /op=index");
                // The output names the engine that the run used.
                Assert.Contains("ExtractEngineA:" + engine, run.Item2);
                // Every document keeps its words apart across lines and pages.
                foreach (string query in new[] { "walnut", "almond", "pecan", "café" })
                    Assert.Equal(names, Find(site, "demo", query).OrderBy(n => n));
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void DocInfoBookmarksAnnotationsAndXmpFollowTheirSettings(bool on)
        {
            using (Site site = new Site())
            {
                string demo = site.Demo();
                foreach (string setting in new[] { "indexdocinfo", "indexbookmarks", "indexannotations", "indexxmp" })
                    site.Set("demo", setting, on ? "true" : "false");
                // Each xmpfields entry is a namespace URI and local name, split at the last colon,
                // followed by the target field after the comma. Here the tdx namespace's "project"
                // maps to the field "project".
                site.Set("demo", "xmpfields", "http://ns.example.com/tdx/1.0/:project,project");
                // The arguments after the body are read here as title, bookmark, annotation and
                // XMP packet, matching the four queries below.
                Site.Pdf(Path.Combine(demo, "a.pdf"), "plain body", "Heron Title", "Pelican Chapter", "Flamingo note",
                    "<x:xmpmeta xmlns:x=\"adobe:ns:meta/\"><rdf:RDF xmlns:rdf=\"http://www.w3.org/1999/02/22-rdf-syntax-ns#\">" +
                    "<rdf:Description rdf:about=\"\" xmlns:tdx=\"http://ns.example.com/tdx/1.0/\">\n<tdx:project>Nebula</tdx:project>" +
                    "</rdf:Description></rdf:RDF></x:xmpmeta>");
                site.Index("/id=demo /op=index");
                foreach (string query in new[] { "title:heron", "bookmarks:pelican", "annotations:flamingo", "project:nebula" })
                    Assert.Equal(on ? 1 : 0, Find(site, "demo", query).Length);
            }
        }

        [Fact]
        public void TrialLimitStopsAtFiftyDocuments()
        {
            using (Site site = new Site())
            {
                site.Setting("ExtractEngineA", "2");
                string demo = site.Demo();
                site.Set("demo", "thumbnails", "false");
                // The loop runs from 0 to trialMaxDocs inclusive, so it makes 51 PDFs, one over
                // the trial limit of 50 that the licence stub always imposes.
                for (int i = 0; i <= tabuladx.license.trialMaxDocs; i++) Site.Pdf(Path.Combine(demo, i + ".pdf"), "page " + i);
                var run = site.Index("/id=demo /op=index");
                // The 51st file stops the run, and 50 documents stay indexed.
                Assert.Contains("Document Limit Exceeded - no more files will be added - Number of Documents : 50", run.Item2);
                Assert.Equal("50", site.Get("demo", "numdocuments"));
                var next = site.Index("/id=demo /op=index");
                // A run that starts at the limit exits 1 without adding anything.
                Assert.Equal(1, next.Item1);
                Assert.Contains("Document Limit Reached - Number of Documents : 50", next.Item2);
            }
        }

        [Fact]
        public void ArgumentForms()
        {
            // The array covers these forms: "/id=Demo" uses an equals sign and "-op:index" a
            // colon. "--debug" and "/flag" have no value and give "true". "-name" takes the next
            // item, with its single quotes stripped. "C:\\Docs" keeps its colon as a separate
            // value. The url keeps everything after its first "=".
            Arguments args = new Arguments(new[] { "/id=Demo", "-op:index", "--debug", "-name", "'Quoted value'", "/flag", "-folder", "C:\\Docs", "-url", "http://host/a=b" });
            Assert.Equal("Demo", args["id"]);
            Assert.Equal("index", args["op"]);
            Assert.Equal("true", args["debug"]);
            Assert.Equal("Quoted value", args["name"]);
            Assert.Equal("true", args["flag"]);
            Assert.Equal("C:\\Docs", args["folder"]);
            Assert.Equal("http://host/a=b", args["url"]);
            Assert.Null(args["other"]);
        }

        [Fact]
        public void XmpFieldsMapThroughTheFilesPrefixes()
        {
            string dir = Path.Combine(Path.GetTempPath(), "TabulaDX_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                // genixml's sections, here with no whitespace between elements. A URI with colons is
                // split at its last one; values come from element text and attributes, and a prefix
                // may be declared again.
                tabuladxcl.xmpFields = "urn:tdx:ns:project,proj;urn:tdx:ns:rating,stars;urn:other:project,never;urn:tdx:ns:code,code;urn:tdx:ns:author,writer";
                // "urn:tdx:ns:project" splits into namespace urn:tdx:ns and name project, giving
                // proj. The namespace urn:other is never declared in the file, so "never" stays
                // empty.
                string xml = Path.Combine(dir, "a.xml");
                File.WriteAllText(xml, "<pdfdocument><properties><path>/x/a.pdf</path><pages>3</pages></properties>" +
                    "<docinfo><Title>Dune</Title><Author>Ann</Author></docinfo><xmlmetadata>" +
                    "<rdf:RDF xmlns:rdf=\"r\"><rdf:Description xmlns:T=\"urn:tdx:ns\" T:rating=\"five\"><T:project rdf:parseType=\"Literal\">Nebula</T:project>" +
                    "<T:group><T:code>X1</T:code></T:group></rdf:Description><rdf:Description xmlns:T=\"urn:tdx:ns\"><T:author>Bea</T:author></rdf:Description>" +
                    "</rdf:RDF></xmlmetadata><content>body</content></pdfdocument>\n");
                IndexWriter writer = new IndexWriter(dir, new StandardAnalyzer(), true);
                xmpIndex.indexFile(writer, xml);
                writer.Close();
                IndexSearcher searcher = new IndexSearcher(dir);
                // A TermQuery on the untokenized path field matches the exact stored path.
                Document doc = searcher.Search(new TermQuery(new Term("path", "/x/a.pdf"))).Doc(0);
                Assert.Equal("Nebula", doc.Get("proj"));
                Assert.Equal("five", doc.Get("stars"));
                Assert.Null(doc.Get("never"));
                // In order, these come from a nested element, a second Description, the properties
                // section, the docinfo section and the content element.
                Assert.Equal("X1|Bea|3|Ann|body", doc.Get("code") + "|" + doc.Get("writer") + "|" + doc.Get("pages") + "|" + doc.Get("author") + "|" + doc.Get("contents"));
                searcher.Close();
            }
            finally
            {
                // Resetting the static keeps this mapping out of later tests.
                tabuladxcl.xmpFields = "";
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void CheckFileTellsNewChangedAndUnchanged()
        {
            // No CreateDirectory call is needed, since the IndexWriter below creates the folder.
            string dir = Path.Combine(Path.GetTempPath(), "TabulaDX_" + Guid.NewGuid().ToString("N"));
            try
            {
                IndexWriter writer = new IndexWriter(dir, new StandardAnalyzer(), true);
                Document doc = new Document();
                doc.Add(Field.Keyword("path", "/x/A.pdf"));
                // The stored index time is the same instant as `indexed` below, in yyyyMMddHHmmss
                // form.
                doc.Add(Field.Keyword("indextime", "20240315143005"));
                writer.AddDocument(doc);
                writer.Close();
                // indexFolder is private and static, so reflection points checkFile at this index.
                typeof(tabuladxcl).GetField("indexFolder", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, dir);
                DateTime indexed = new DateTime(2024, 3, 15, 14, 30, 5);
                // A path not in the index gives true, and so does a file one second newer than its
                // index time. An equal time gives false. "/x/a.pdf" gives true because the path
                // match is case-sensitive.
                Assert.True(tabuladxcl.checkFile("/x/B.pdf", indexed));
                Assert.True(tabuladxcl.checkFile("/x/A.pdf", indexed.AddSeconds(1)));
                Assert.False(tabuladxcl.checkFile("/x/A.pdf", indexed));
                Assert.True(tabuladxcl.checkFile("/x/a.pdf", indexed));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void UsageErrors()
        {
            using (Site site = new Site())
            {
                var noId = site.Index("");
                Assert.Equal(1, noId.Item1);
                // The expected text includes a bare "\n" between the two sentences.
                Assert.Contains("No Collection Specified.\nUsage : tabuladx /id=collectionid /op=operation", noId.Item2);
                var noOp = site.Index("/id=1");
                Assert.Equal(1, noOp.Item1);
                Assert.Contains("No Operation Specified.", noOp.Item2);
                // Any operation outside the three named ones is refused with exit code 1.
                var other = site.Index("/id=1 /op=compact");
                Assert.Equal(1, other.Item1);
                Assert.Contains("Operation must be one of: clear, optimize, index", other.Item2);
            }
        }
    }
}
