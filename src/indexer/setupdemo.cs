/*
 * Creates or re-points the demo collection. setupDemo deletes and rebuilds the collection folder,
 * copies the collection template into its definition XML and fills in id, name, status and time.
 * adjustDemo leaves those alone and only rewrites the path entries. Both end in pointAtInstall,
 * which stores paths built from the current appLocation, so the definition file must already exist
 * when it runs. setupDemo also writes an empty index before it reports success.
 */
using System;
using System.IO;
using System.Xml;
using SearchBlackBox.Luca.Analysis.Standard;
using SearchBlackBox.Luca.Index;

namespace indexer
{
    /// <summary>
    /// /op=setupdemo and /op=adjustdemo: the demo collection "demo", which indexes the folder demo
    /// of the site root.
    /// </summary>
    class setupdemo
    {
        static string demoPath()
        {
            return tabuladxcl.appLocation + "/collections/demo";
        }

        static string demoDef()
        {
            return demoPath() + "/config_demo.xml";
        }

        /// <summary>
        /// Makes the demo collection afresh, as createcollection.aspx makes a collection.
        /// </summary>
        public static void setupDemo()
        {
            string collectionPath = demoPath();
            // Delete is recursive, so an earlier demo collection loses its index, logs and
            // thumbnails. The demo document folder made below lies outside this path and is kept,
            // since CreateDirectory does nothing when it exists.
            if (Directory.Exists(collectionPath)) Directory.Delete(collectionPath, true);
            Directory.CreateDirectory(collectionPath + "/temp");
            Directory.CreateDirectory(collectionPath + "/indexlog");
            Directory.CreateDirectory(collectionPath + "/index");
            Directory.CreateDirectory(collectionPath + "/thumbnails");
            Directory.CreateDirectory(tabuladxcl.appLocation + "/demo");

            // File.Copy without overwrite throws if the target exists; the folder was just
            // recreated, so it cannot.
            File.Copy(tabuladxcl.appLocation + "/config/collection_template.xml", demoDef());
            XmlDocument xmlDoc = new XmlDocument();
            // With no resolver, loading fetches no external DTD or entity.
            xmlDoc.XmlResolver = null;
            xmlDoc.Load(demoDef());
            // SelectSingleNode gives null when the template lacks the element, and setting
            // InnerText then throws NullReferenceException.
            xmlDoc.SelectSingleNode("/collection/collectionid").InnerText = "demo";
            xmlDoc.SelectSingleNode("/collection/collectionname").InnerText = "Demo";
            xmlDoc.SelectSingleNode("/collection/collectionstatus").InnerText = "Created";
            // The month abbreviation comes from the current culture's names.
            xmlDoc.SelectSingleNode("/collection/lastupdated").InnerText = DateTime.Now.ToString("dd-MMM-yyyy HH:mm:ss");
            xmlDoc.Save(demoDef());
            pointAtInstall();

            // create=true commits an empty index, so the index folder holds a readable index
            // before any document is added.
            IndexWriter writer = new IndexWriter(collectionPath + "/index", new StandardAnalyzer(), true);
            writer.Close();
            tabuladxcl.doOut("Demo collection created in " + collectionPath);
        }

        /// <summary>
        /// Points the demo collection at this install, for a site that was moved.
        /// </summary>
        public static void adjustDemo()
        {
            // Exits with code 1 before touching anything; pointAtInstall would otherwise throw
            // loading the missing file.
            if (!File.Exists(demoDef()))
            {
                tabuladxcl.doOut("No demo collection found at " + demoPath());
                Environment.Exit(1);
            }
            pointAtInstall();
            tabuladxcl.doOut("Demo collection adjusted to " + tabuladxcl.appLocation);
        }

        /// <summary>
        /// These three entries hold absolute paths, so they are the ones that go stale when the
        /// site moves; id, name and status are not touched.
        /// </summary>
        static void pointAtInstall()
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.XmlResolver = null;
            xmlDoc.Load(demoDef());
            xmlDoc.SelectSingleNode("/collection/folderpaths").InnerText = tabuladxcl.appLocation + "/demo";
            xmlDoc.SelectSingleNode("/collection/indexfolder").InnerText = demoPath() + "/index";
            xmlDoc.SelectSingleNode("/collection/thumbnailfolder").InnerText = demoPath() + "/thumbnails";
            xmlDoc.Save(demoDef());
        }
    }
}
