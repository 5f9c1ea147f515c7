/*
 * Runs the command-line indexer for one collection. Main reads application settings and a global
 * config, copies an ini file into the user's application data folder, parses /id and /op, loads
 * the collection's settings into static fields through lookupCollectionDetails, then clears,
 * optimizes or indexes. For an index run, each folder in the semicolon-separated path list is
 * scanned by doFolder, which appends a directive entry to dXML for each file that checkFile
 * reports as new or changed. The directive is written to disk and read back by doDirective, which
 * hands each file to indexFile to remove its old entry, optionally make a thumbnail, build an
 * intermediate XML and add it to the index. All state is static, so lookupCollectionDetails must
 * run before anything that uses indexFolder, collectionDef or the log file.
 */
using System;
using System.Reflection;
using System.IO;
using System.Xml;
using System.Windows.Forms;
using SearchBlackBox.Luca;
using SearchBlackBox.Luca.Analysis;
using SearchBlackBox.Luca.Analysis.Standard;
using SearchBlackBox.Luca.Index;
using SearchBlackBox.Luca.Search;
using SearchBlackBox.Luca.QueryParsers;
using SearchBlackBox.Luca.Documents;
using indexer;
using CommandLine.Utility;

namespace indexer
{
    class tabuladxcl
    {
        /// <summary>
        /// Starts from the Debug setting and is forced on by a /debug argument. Besides extra
        /// output, it also keeps the temporary per-file XML on disk.
        /// </summary>
        public static bool debug = false;
        /// <summary>
        /// True when the key read from the global config fails KeyValidate. Here it is only shown
        /// in debug output.
        /// </summary>
        public static bool isTrial = true; 
        public static string collectionID = "";
        /// <summary>
        /// Running total of files added to directives across all folders of one run. It is never
        /// reset between folders, so together with initMaxDocs it measures progress toward the
        /// document limit.
        /// </summary>
        public static int allDirectiveCount = 0;
        /// <summary>
        /// Lowercased /op value. Only clear, optimize and index get past validation.
        /// </summary>
        static string operation = "";
        /// <summary>
        /// Index directory from the collection config. Every reader, writer and searcher in this
        /// class opens it.
        /// </summary>
        static string indexFolder = null;
        /// <summary>
        /// Semicolon-separated source folders, with backslashes already turned into forward
        /// slashes.
        /// </summary>
        static string s_folderPaths = null;
        static int n_folderPaths = 0;
        /// <summary>
        /// Root that replaces the source folder prefix when thumbnail paths are built.
        /// </summary>
        static string thumbnailFolder = null;
        static string filePattern = null;
        /// <summary>
        /// Upper bound on files added from a single folder in one run. It is counted per doFolder
        /// call.
        /// </summary>
        static int indexBatchSize;
        /// <summary>
        /// Full log path under the collection's indexlog folder, with %TIMESTAMP% already
        /// substituted.
        /// </summary>
        static string indexLogFile = null;
        static bool checkDeleted;
        static bool alwaysOptimize;
        static bool thumbnails;
        
        // index logging configuration
        public static bool indexLogging;      // write output to the index log file
        /// <summary>
        /// These four flags come from required true/false elements of the collection config. They
        /// are public so other indexing code can read them.
        /// </summary>
        public static bool indexDocInfo;
        public static bool indexXMP;
        public static bool indexBookmarks;
        public static bool indexAnnotations;


       
        /// <summary>
        /// Index MaxDoc count taken before scanning starts. It is the baseline that
        /// allDirectiveCount is added to when checking the document limit.
        /// </summary>
        public static int initMaxDocs = 0;

        // array containing the folders to be indexed
        static string[] a_folderPaths;
        // full XML to be used to generate the directive file
        static string dXML = "";
        // XMP fields to be stored in results XML
        public static string xmpFields;
        // Collection Definition File location
        static string collectionDef = "";
        // Retrieve UpdateDocCountAfterEachDoc from Settings
        static bool UpdateDocCountAfterEachDoc = false;
        // Time for the entire index process
        static DateTime indexStart;
        /// <summary>
        /// Set at the end of Main and subtracted from indexStart for the elapsed time report.
        /// </summary>
        static DateTime indexEnd;

        /// <summary>
        /// Install root, found by cutting the executable path at "/bin/tabuladx.exe". The config,
        /// bin and collections paths are all built from it.
        /// </summary>
        public static string appLocation;
        /// <summary>
        /// Rewritten for every folder path, so each folder's directive overwrites the previous one.
        /// </summary>
        static string directiveFile;


        /**
         * Entry point for the command line version of the
         * tabulax indexer
         * 
         * Flow :
         * - find identifier and exit if not found
         * - collect operation anx xit if not found or valid
         * - lookup collection details
         * - perform specified operation
         * 
         * @param args the command line arguments
         */
        static void Main(string[] args)
        {
            // Any exception not handled further down is printed with its stack trace, and the
            // process exits with code 1.
            try
            {
                // read selection set from the project properties.
                var ExtractEngine = tabuladx.Properties.Settings.Default.ExtractEngineA;
                // When true, setStatus runs after every indexed file. That reopens the index to
                // count documents and rewrites the collection definition each time.
                UpdateDocCountAfterEachDoc = tabuladx.Properties.Settings.Default.UpdateDocCountAfterEachDoc;
                // May still be switched on later by a /debug argument. A false setting cannot
                // switch it back off.
                debug = tabuladx.Properties.Settings.Default.Debug;
                doOut("TextExtractionSetting := " + ExtractEngine);
                doOut("ApplicationData := " + Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "/Salty Brine/TextFromPDF");

                // Taken before lookupCollectionDetails so the %TIMESTAMP% in the log file name has
                // a value. Index runs take it again just before scanning.
                indexStart = DateTime.Now;
                // appLocation becomes the install root that bin, config and collections hang off.
                appLocation = Assembly.GetExecutingAssembly().Location;
                // Literal, case-sensitive match. For example "C:/app/bin/tabuladx.exe" gives the
                // position of "/bin", so appLocation becomes "C:/app".
                int pos = appLocation.IndexOf(@"/bin/tabuladx.exe");
                if (pos < 0)
                {
                    doOut("Could not find autobahndx.exe in location string");
                    Environment.Exit(1);
                }
                appLocation = appLocation.Substring(0, pos);

                // The ini is shipped under bin and copied into the per-user folder further down,
                // overwriting any older copy.
                string ini = appLocation + @"/bin/textfrompdf/textfrompdf.ini";
                string destIni = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "/Salty Brine/TextFromPDF/textfrompdf.ini";
                string config = appLocation + @"/config/tabuladx_config.xml";

                //
                // Read in the License Key and Check the License
                XmlDocument doc = new XmlDocument();
                // With no resolver, external DTDs and entities are not fetched while the XML
                // loads.
                doc.XmlResolver = null;
                doc.Load(config);
                // If the licensekey element is missing, n is null and InnerText throws. The outer
                // handler then reports it and exits.
                XmlNode n = doc.SelectSingleNode("/tabuladx/licensekey");
                string key = n.InnerText;
                string msg = "";
                isTrial = !tabuladx.license.KeyValidate(key, ref msg);

                // 
                // Gather the command line arguments
                Arguments CommandLine = new Arguments(args);
                if (CommandLine["id"] != null) collectionID = CommandLine["id"].ToLower();
                if (CommandLine["op"] != null) operation = CommandLine["op"].ToLower();
                // The demo operations are handled before the id check and before the ini copy, so
                // they need no /id.
                if (operation == "setupdemo")
                {
                    setupdemo.setupDemo();
                    Environment.Exit(0);
                }
                if (operation == "adjustdemo")
                {
                    setupdemo.adjustDemo();
                    Environment.Exit(0);
                }
                // The switch only has to be present; its value is ignored.
                if (CommandLine["debug"] != null) debug = true;

                // Makes sure the destination folder for the ini copy exists before File.Copy runs.
                if (!Directory.Exists(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "/Salty Brine/TextFromPDF"))
                {
                    if (!Directory.Exists(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "/Salty Brine"))
                    {
                        Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "/Salty Brine");
                    }
                    Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "/Salty Brine/TextFromPDF");
                }

                doOut("Copying " + ini + " to " + destIni);
                // Overwrite is true, so the shipped ini replaces the user copy on every run.
                File.Copy(ini, destIni, true);
                
                // 
                // confirm that the minimum options have been entered correctly
                if (collectionID == null || collectionID == "")
                {
                    doOut("No Collection Specified.");
                    doOut("Usage : tabuladx /id=collectionid /op=operation");
                    Environment.Exit(1);
                }
                if (operation == null || operation == "")
                {
                    doOut("No Operation Specified.");
                    doOut("Usage : tabuladx /id=collectionid /op=operation");
                    Environment.Exit(1);
                }
                if (!(operation == "index" || operation == "clear" || operation == "optimize"))
                {
                    doOut("Operation must be one of: clear, optimize, index");
                    Environment.Exit(1);
                }

                //
                // Lookup collection Objects based upon identifier
                // On Exception terminate execution.
                lookupCollectionDetails();             
 
                // 
                // Carry out the operation
                doOut("Welsavex Tabula DX 1.20.90315.01 (C) 2008-2009  Welsavex Limited");
                // Only the last four key characters are shown, and only in debug mode.
                if (debug) doOut("License Key : " + maskKey(key) + ":" + isTrial);
                doOut("Process Start Time : " + indexStart + " (" + operation + ")");
                doOut("");
                if (operation == "optimize")
                {
                    doOptimize();
                }
                else if (operation == "clear")
                {
                    doClear();
                }
                else if (operation == "index")
                {
                    // Example: with a limit of 500 and an index already reporting 500, the run
                    // stops here before any writer is opened.
                    initMaxDocs = maxDocs();
                    if (tabuladx.license.hasLimit && initMaxDocs >= tabuladx.license.maxDocs)
                    {
                        doOut("Document Limit Reached - Number of Documents : " + initMaxDocs);
                        Environment.Exit(1);
                    }
                    // setStatus also stores the current document count and the log file name in
                    // the collection definition.
                    setStatus("Indexing");

                    // Append or create the index 
                    IndexWriter writer = null;
                    try
                    {
                        // create=false opens an existing index only. The writer is closed straight
                        // away, so this step just proves the index can be opened for writing
                        // before any work is done.
                        writer = new IndexWriter(indexFolder, new StandardAnalyzer(),false);                        
                    }
                    catch (Exception e)
                    {
                        doOut("Could not open Collection for indexing. [" + e.Message + "]");
                        if (debug)
                        {
                            doOut(e.StackTrace);
                        }
                        Environment.Exit(1);                       
                    }
                    writer.Close();
                    
                    // Example: "C:/a;D:/b" gives two folders. A trailing semicolon adds an empty
                    // entry that doFolder reports as unreadable.
                    a_folderPaths = s_folderPaths.Split(';');
                    n_folderPaths = a_folderPaths.Length;
                                       
                    // generate indexstarttime
                    indexStart = DateTime.Now;

                    // Each folder gets its own directive. dXML is reassigned, not appended, on the
                    // next line, so entries never carry over.
                    for (int p = 0; p < n_folderPaths; p++) 
                    {
                        doOut("Folder Path #" + p + " : " + a_folderPaths[p]);

                    // Generate the directive XML file
                    dXML = @"<?xml version=""1.0"" encoding=""utf-8"" ?>";
                    dXML += "<indexfiledirective>";
                    dXML += ("<Collectionid>" + collectionID + "</Collectionid>");
                    // The 14-digit yyyyMMddHHmmss form is the same layout that checkFile parses
                    // from the stored indextime field.
                    dXML += ("<indexstarttime>" + indexStart.ToString("yyyyMMddHHmmss") + "</indexstarttime>");
                    dXML += "<files>";                

                    // Iterate through the folder, collecting the files into the directive
                    doFolder(a_folderPaths[p]);

                    dXML += "</files>";                    
                    dXML += "</indexfiledirective>";

                    // save the directive to disk
                    directiveFile = appLocation + @"/collections/" + collectionID + "/directive.xml";
                    // Written to collections/<id>/directive.xml and read straight back by
                    // doDirective.
                    TextWriter TW = new StreamWriter(directiveFile);
                    TW.Write(dXML);
                    TW.Close();

                    // Process the Files in the Directive documet
                    doDirective(directiveFile, p);
                    } // for p            

                    // These run once, after every folder is processed. Deleted-file cleanup runs
                    // before optimizing.
                    if (checkDeleted) doCheckDeleted();
                    if (alwaysOptimize) doOptimize();
                    setStatus("Indexed");
                }
                else
                {
                    doOut("Unknown Operation : " + operation );
                    Environment.Exit(1);
                }

                indexEnd = DateTime.Now;

                doOut("");
                doOut("Process End Time : " + indexEnd);

                // For index runs this covers only the scan and indexing. For clear and optimize it
                // covers the whole run.
                TimeSpan elapsed = indexEnd - indexStart;
                doOut("Elapsed Time : " + elapsed);
            }
            catch (Exception e)
            {
                doOut("An Exception Occurred : " + e.Message);
                doOut(e.StackTrace);
                Environment.Exit(1);
            }            
        }

        /**
         * Hides all but the last characters of the license key
         * so that it can be written to the output
         */
        static string maskKey(string key)
        {
            // Example: "ABCD1234EFGH" becomes "****EFGH". Keys of four characters or fewer are
            // fully hidden.
            if (key == null || key.Length <= 4) return "****";
            return "****" + key.Substring(key.Length - 4);
        }
          
        /// <summary>
        /// Streams the directive file and indexes each listed file in document order. p is passed
        /// through to indexFile so the thumbnail path uses the right folder prefix.
        /// </summary>
        static void doDirective(string d, int p)
        {
            XmlTextReader r = new XmlTextReader(d);
            r.XmlResolver = null;

            while (r.Read())
            {
                switch (r.NodeType)
                {
                    case XmlNodeType.Element:
                        if (r.Name == "f")
                        {
                            // The first Read moves onto <n> and the second onto its text node, so
                            // r.Value is the path. This works because doFolder writes the elements
                            // with no whitespace between them.
                            r.Read();
                            r.Read();
                            if (debug) doOut("File:" + r.Value);
                            indexFile(r.Value, p);
                            // Keeps the stored status and document count current while a long
                            // batch runs.
                            if (UpdateDocCountAfterEachDoc) setStatus("Indexing");                       
                        }
                        else
                        {
                        }
                        break;
                    case XmlNodeType.EndElement: 
                        break;

                }
             }
            r.Close();
        }

        //
        // Make sure that the file is added if :
        //  - The file has not been indexed before OR
        //  - The file has a lastwritetime more recent than
        //  the indextime value in the index
       static void indexFile(string f, int p )
        {
            string thumbnail = "";
            string xmlFile = "";
            string uid = "";
            string td = "";
           
            // Turns any remaining "&amp;" back into "&" before the path is used on disk and in the
            // index.
            f = f.Replace("&amp;", "&");
            
            // Thumbnail Generator expects a certain format
            thumbnail = f.Replace(a_folderPaths[p], thumbnailFolder) + "." + p + ".gif";
            uid = Path.GetFileNameWithoutExtension(f);
            // The temp XML is named after the file name alone. For example, "report.pdf" gives
            // temp/report.xml under the collection.
            xmlFile = appLocation + @"/collections/" + collectionID + @"/temp/" + uid + ".xml";

            doOut("");
            doOut("Processing " + f);
            if (debug) doOut("Thumbnail file is " + thumbnail);
            // The old index entry and thumbnail are removed first. That way a re-indexed file
            // leaves exactly one document, which checkFile expects on the next run.
            delIndexEntry(f, thumbnail);

             // Generate a Thumbnail for the file
             try
             {
                // If creation fails or throws, thumbnail becomes "" so the generated XML refers to
                // no image.
                if (thumbnails)
                {
                    td = Path.GetDirectoryName(thumbnail);
                    if (!Directory.Exists(td))
                    {
                        Directory.CreateDirectory(td);
                    }
                    bool b = pdfThumbnail.createPdfThumbnail(f, thumbnail);
                    if (!b)
                    {
                        doOut("Could not create thumbnail for " + thumbnail);
                        thumbnail = "";
                    }
                    else
                    {
                        doOut("Created thumbnail for " + thumbnail);
                    }
                }
             }
             catch (Exception e)
             {
                doOut("Could not create thumbnail for " + thumbnail + " (" + e.Message);
                if (debug)
                    doOut(e.StackTrace);
                thumbnail = "";
             }

            //
            // Generate XML file for the PDF
            if ( debug ) doOut("Generating XML file for " + f);
            // The XML gets the run's start time as a 14-digit stamp. When generation fails, the
            // file is skipped and not indexed.
            if (genixml.genixmlfile(f, xmlFile, thumbnail, indexStart.ToString("yyyyMMddHHmmss")))
            {                
                if ( debug ) doOut("Indexing " + f);
                // A writer is opened and closed for each file, so every indexed file is written
                // out before the next one starts.
                IndexWriter writer = new IndexWriter(indexFolder, new StandardAnalyzer(),false);
                index.indexFile(writer, xmlFile);
                writer.Close();
            }
            else
            {
                doOut("Error Processing " + f + " : skipping file");
            }

            try
            {
                // In debug mode the temp XML stays on disk for inspection. A failed delete is only
                // logged.
                if ( !debug ) File.Delete(xmlFile);
            } catch( Exception e ) {
                doOut("Could not delete temporary XML file : " + xmlFile + " (" + e.Message + ")");
                if (debug) doOut(e.StackTrace);
            }
        }

        /**
         * Retrieves the collection config details from the XML 
         * document pointed to during collection creation
         */
        static void lookupCollectionDetails()
        {
            // Example: id "reports" gives collections/reports/config_reports.xml under
            // appLocation.
            collectionDef = appLocation + @"/collections/" + collectionID + @"/config_" + collectionID + ".xml";
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            try
            {
                doc.Load(collectionDef);
            }catch( Exception e ) {
                doOut("Could not open Collection XML File : " + collectionDef + " [" + e.Message + "]");
                if (debug)
                {
                    doOut(e.StackTrace);
                }
                Environment.Exit(1);
            }

            XmlNode n = null;

            // text() only matches a text node, so an empty element counts as missing and ends the
            // run through missingConfig.
            n = doc.SelectSingleNode("collection/indexfolder/text()");
            if (n != null)
            {
                indexFolder = n.Value;
            }
            else
            {
                missingConfig("indexfolder");
            }

            n = doc.SelectSingleNode("collection/indexlogfile/text()");
            if (n != null)
            {
                indexLogFile = appLocation + @"/collections/" + collectionID + @"/indexlog/" + n.Value;
                // Example: "run_%TIMESTAMP%.log" gets the 14-digit start stamp in place of the
                // token, giving one log file per run.
                indexLogFile = indexLogFile.Replace("%TIMESTAMP%", indexStart.ToString("yyyyMMddHHmmss"));
            }
            else
            {
                missingConfig("indexlogfile");
            }

            n = doc.SelectSingleNode("collection/folderpaths/text()");
            if (n != null)
            {
                // Folder text is normalised so it lines up with the paths that indexFile rewrites.
                s_folderPaths = standardFolder(n.Value);
            }
            else
            {
                missingConfig("folderpaths");
            }

            n = doc.SelectSingleNode("collection/filepattern/text()");
            if (n != null)
            {
                filePattern = n.Value;
            }
            else
            {
                missingConfig("filepattern");
            }

            // This is the only optional element: when it is absent, xmpFields is empty rather than
            // exiting.
            n = doc.SelectSingleNode("collection/xmpfields/text()");
            if (n != null)
            {
                xmpFields = n.Value;
            }
            else
            {
                xmpFields = "";
            }
            if ( debug ) doOut("XMPFields=" + xmpFields);

            n = doc.SelectSingleNode("collection/indexbatchsize/text()");
            if (n != null)
            {
                try
                {
                    // A non-numeric or out-of-range value exits. For example, a value of 50 lets
                    // each folder add at most 50 files per run.
                    indexBatchSize = Convert.ToInt32(n.Value);
                }
                catch (Exception e)
                {
                    doOut("Invalid indexbatchsize value : " + n.Value);
                    Environment.Exit(1);
                }
            }
            else
            {
                missingConfig("indexbatchsize");
            }

            n = doc.SelectSingleNode("collection/checkdeleted/text()");
            if (n != null)
            {
                try
                {
                    // Convert.ToBoolean accepts only "true" or "false" in any letter case. Values
                    // such as "yes" or "1" throw, and the run exits.
                    checkDeleted = Convert.ToBoolean(n.Value);
                }
                catch (Exception e)
                {
                    doOut("Invalid checkdeleted value : " + n.Value);
                    Environment.Exit(1);
                }
            }
            else
            {
                missingConfig("checkdeleted");
            }

            n = doc.SelectSingleNode("collection/alwaysoptimize/text()");
            if (n != null)
            {
                try
                {
                    alwaysOptimize = Convert.ToBoolean(n.Value);
                }
                catch (Exception e)
                {
                    doOut("Invalid alwaysoptimize value : " + n.Value);
                    Environment.Exit(1);
                }
            }
            else
            {
                missingConfig("alwaysoptimize");
            }

            n = doc.SelectSingleNode("collection/thumbnails/text()");
            if (n != null)
            {
                try
                {
                    thumbnails = Convert.ToBoolean(n.Value);
                }
                catch (Exception e)
                {
                    doOut("Invalid thumbnails value : " + n.Value);
                    Environment.Exit(1);
                }
            }
            else
            {
                missingConfig("thumbnails");
            }

            // indexLogging is still false until this point, so every message before it, including
            // earlier config errors, reaches the console only.
            n = doc.SelectSingleNode("collection/indexlogging/text()");
            if (n != null)
            {
                try
                {
                    indexLogging = Convert.ToBoolean(n.Value);
                }
                catch (Exception e)
                {
                    doOut("Invalid indexlogging value : " + n.Value);
                    Environment.Exit(1);
                }
            }
            else
            {
                missingConfig("indexlogging");
            }

            n = doc.SelectSingleNode("collection/indexdocinfo/text()");
            if (n != null)
            {
                try
                {
                    indexDocInfo = Convert.ToBoolean(n.Value);
                }
                catch (Exception e)
                {
                    doOut("Invalid indexdocinfo value : " + n.Value);
                    Environment.Exit(1);
                }
            }
            else
            {
                missingConfig("indexdocinfo");
            }

            n = doc.SelectSingleNode("collection/indexxmp/text()");
            if (n != null)
            {
                try
                {
                    indexXMP = Convert.ToBoolean(n.Value);
                }
                catch (Exception e)
                {
                    doOut("Invalid indexxmp value : " + n.Value);
                    Environment.Exit(1);
                }
            }
            else
            {
                missingConfig("indexxmp");
            }

            n = doc.SelectSingleNode("collection/indexbookmarks/text()");
            if (n != null)
            {
                try
                {
                    indexBookmarks = Convert.ToBoolean(n.Value);
                }
                catch (Exception e)
                {
                    doOut("Invalid indexbookmarks value : " + n.Value);
                    Environment.Exit(1);
                }
            }
            else
            {
                missingConfig("indexbookmarks");
            }

            n = doc.SelectSingleNode("collection/indexannotations/text()");
            if (n != null)
            {
                try
                {
                    indexAnnotations = Convert.ToBoolean(n.Value);
                }
                catch (Exception e)
                {
                    doOut("Invalid indexannotations value : " + n.Value);
                    Environment.Exit(1);
                }
            }
            else
            {
                missingConfig("indexannotations");
            }

            n = doc.SelectSingleNode("collection/thumbnailfolder/text()");            
            if (n != null)
            {
                // Required even when thumbnails is false, because the run exits without it.
                thumbnailFolder = standardFolder(n.Value);
            }
            else
            {
                missingConfig("thumbnailfolder");
            }

            if ( debug ) doOut("Index Folder : " + indexFolder);
            doc = null;
            }

        /**
         * Catch-all for missing configuration and quit the 
         * application
         */
        static void missingConfig(string s)
        {
            // Exits with code 1, so the first missing element found is the only one reported.
            doOut("Missing configuration value : " + s);
            Environment.Exit(1);           
        }

        /// <summary>
        /// Lists files matching filePattern in f and all its subfolders. Each file that checkFile
        /// accepts is added to dXML, stopping early at the document limit or at indexBatchSize. If
        /// the folder cannot be listed, the failure is logged, the status is set to Indexed and the
        /// method returns so the caller moves on.
        /// </summary>
        public static void doFolder(string f)
        {
            DirectoryInfo di = null;
            FileInfo[] rgFiles = null;

            int fc = 0;
            try
            {
                di = new DirectoryInfo(f);
                rgFiles = di.GetFiles(filePattern, SearchOption.AllDirectories);
            }
            catch (Exception e)
            {
                doOut("Could not open folder  : " + f + " with pattern : " + filePattern + " [" + e.Message + "]");
                doOut("Please adjust the security settings and try indexing again");
                setStatus("Indexed");
                if (debug)
                {
                    doOut(e.StackTrace);
                }
                return;
            }

           
             foreach (FileInfo fi in rgFiles)
            {
                
                int l = 0;
                try { l = fi.FullName.Length; } catch(Exception e) {
                    doOut("Cannot Add File");
                    doOut(e.Message);
                    return;
                }
                // The first overlong path ends the scan of this folder for the run. Files after it
                // in the listing are not considered.
                if (fi.FullName.Length > 248)
                {
                    doOut("Cannot Add File " + fi.FullName + " as the file name length exceeds 248 characters");
                    return;
                }
                
                // checkFile opens a searcher for each file, so the cost grows with the number of
                // files listed, not just the ones added.
                if (checkFile(fi.FullName, fi.LastWriteTime))
                {
                    if (debug) doOut("Adding File to Directive : " + fi.FullName + ":" + fi.LastWriteTime.ToString("yyyyMMddHHmmss"));
                    // Only the & character is escaped, which is enough for the file names this
                    // directive holds.
                    dXML += "<f><n>" + xmlSafe(fi.FullName) + "</n></f>";
                    fc++;
                    allDirectiveCount++;
                }
                // Stop once the license limit has been reached
                if (tabuladx.license.hasLimit && ((initMaxDocs + allDirectiveCount) >= tabuladx.license.maxDocs))
                {
                    doOut("Document Limit Exceeded - no more files will be added - Number of Documents : " + (initMaxDocs + allDirectiveCount) + "\n");
                    return;
                }
                // Stop at the index batch size
                if (fc >= indexBatchSize)
                {
                    doOut("Index Batch has reached " + indexBatchSize + ", no more files will be added this run from folder " + f);
                    return;
                }
            }
        }

        /**
         * File names can have charcters that need escaping in XML.
         * Prevents malformed index directive / collection XML files
         * 
         * Called to :
         *  - Generate the index XML
         *  - Create the index thumbnail file names
         * 
         * @param string s the file names
         * @return string with & escaped as &amp;
         */
        public static string xmlSafe(string s)
        {
            // Example: "R&D.pdf" becomes "R&amp;D.pdf". No other character is changed.
            s = s.Replace("&", "&amp;");
            return s;
        }

        /**
         * Remove any entries for a file and its
         * thumbnails from an index 
         * 
         * @param string f the file being indexed
         * @param string t the thumbnails for the file being indexed
         */
        public static void delIndexEntry(string f, string t)
        {
            // delete the indexed file so that the new XMP can be loaded
            IndexReader reader = IndexReader.Open(indexFolder);
            // Removes every document whose path term equals f exactly, so f must match the stored
            // path character for character.
            reader.Delete(new Term("path", f));
            reader.Close();

            // Remove the thumbnails for the file when they are being re-generated
            if (t != "" && File.Exists(t)) File.Delete(t);
        }

        /**
         * Determine if the file in the documentation needs to be indexed.
         * 
         * Check for 
         * - if the file is not in the documentation
         * - if the lastwritetime is greater than the latest indextime
         * 
         * @param string f name of the PDF being indexed
         * @param DateTime t last write time of the PDF
         * @return boolean indexing needed ? true : false
         */
        public static bool checkFile(string f, DateTime t)
        {
            try
            {
                int upd = 0; // set to 1 if adding new file
                // A new searcher on indexFolder is opened and closed on every call.
                IndexSearcher s = new IndexSearcher(indexFolder);
                Term term = new Term("path", f);
                Query query = new TermQuery(term);
                Hits hits = s.Search(query);
                // One hit compares times, zero hits means a new file, and more than one is logged
                // and not reindexed.
                int il = hits.Length();
                string dt = "";
                if (il == 1)    // the file has been indexed
                {
                    Document df = hits.Doc(0); // take first result
                    dt = df.Get("indextime");
                    // indextime is read as yyyyMMddHHmmss: characters 0-3 are the year, then two
                    // each for month, day, hour, minute and second.
                    int yr = Convert.ToInt32(dt.Substring(0, 4));
                    int mo = Convert.ToInt32(dt.Substring(4, 2));
                    int da = Convert.ToInt32(dt.Substring(6, 2));
                    int hr = Convert.ToInt32(dt.Substring(8, 2));
                    int mi = Convert.ToInt32(dt.Substring(10, 2));
                    int se = Convert.ToInt32(dt.Substring(12, 2));

                    DateTime dtc = new DateTime(yr, mo, da, hr, mi, se);
                    // The file is reindexed only when its last write is strictly later than the
                    // stored index time. An equal time counts as unchanged.
                    if (dtc < t)
                    {
                        doOut("UPDATE : File:" + f + " Hitcount:" + il + " Index Time " + dtc + "/" + t);
                        // 1 and 2 only tell new and changed files apart in the log. Any non-zero
                        // value returns true.
                        upd = 2;
                    }
                    else
                    {
                        doOut("NO UPDATE : File:" + f + " Hitcount:" + il + " Index Time " + dtc + "/" + t);
                    }


                }
                else
                {
                    if (il == 0)
                    {
                        doOut("NEW FILE : File:" + f + " Hitcount:" + il + " Index Time " + dt);
                        upd = 1;
                    }
                    else
                    {
                        // should not happen
                        doOut("MULTIPLE INDEX : File:" + f + " Hitcount:" + il + " Index Time " + dt);
                    }
                }
                s.Close();
                s = null;
                if (upd == 0)
                {
                    return false;       // i.e. Not new and file max last write not changed - don't index!
                }
                else
                {
                    return true;
                }

            }
            catch (Exception e)
            {
                // After any failure, such as an indextime that cannot be parsed, a hint is logged
                // and false is returned, so the file is left out of the directive.
                doOut("Unable to check files.  You may want to Clear the index, then try Indexing again");
                if (debug)
                {
                    doOut(e.Message);
                    doOut(e.StackTrace);
                    return false;
                }
            }
            return false;
        }

        static void doOptimize()
        {
            IndexWriter writer = null;
            try
            {
                doOut("Optimizing Collection " + collectionID);
                // Opens the existing index without recreating it and runs Optimize. Any failure
                // exits with code 1.
                writer = new IndexWriter(indexFolder, new StandardAnalyzer(), false);
                writer.Optimize();
                writer.Close();
                doOut("Complete");
            }
            catch (Exception e)
            {
                doOut("Could not Optimize Collection [" + e.Message + "]");
                if (debug)
                {
                    doOut(e.StackTrace);
                }
                Environment.Exit(1);
            }
        }

        static void doClear()
        {
            IndexWriter writer = null;
            try
            {
                doOut("Clearing Collection " + collectionID);
                // create=true replaces the index with an empty one. Closing the writer straight
                // away is all the clear needs.
                writer = new IndexWriter(indexFolder, new StandardAnalyzer(), true);
                writer.Close();
                doOut("Complete");
            }
            catch (Exception e)
            {
                doOut("Could not Clear Collection [" + e.Message + "]");
                if (debug)
                {
                    doOut(e.StackTrace);
                }
                Environment.Exit(1);
            }
            // Only reached when the clear succeeded, because failures exit first.
            setStatus("Cleared");
        }

        /**
         * Remove entries from the index if the file does not
         * exist on disk. 
         */
        static void doCheckDeleted()
        {
            IndexWriter writer = null;
            try
            {
                doOut("Checking for deleted files " + collectionID);

                IndexReader reader = IndexReader.Open(indexFolder); 
                IndexSearcher searcher = new IndexSearcher(indexFolder); 
                // Finds every document tagged with this collection id and checks each stored path
                // on disk.
                Term term = new Term("collectionid", collectionID); 
                Query query  = new TermQuery(term); 
                Hits hits = searcher.Search(query);
                for (int i = 0; i < hits.Length(); i++)
                {
                    Document d = hits.Doc(i);
                    string f = d.Get("path");
                    // The stored thumbnail path is passed on, so a removed file's image is deleted
                    // along with its index entry.
                    string t = d.Get("thumbnailpath");

                    // Files still present are kept whatever their last write time. Changes are
                    // handled by the normal index pass.
                    if (File.Exists(f))
                    {
                        // file exists on disk - don't remove from index
                        continue;
                    }

                    // delIndexEntry opens its own reader to delete each missing file's entry.
                    delIndexEntry(f, t);
                    doOut("Deleted entry for file " + f);         
                }
                searcher.Close();
                reader.Close();
                doOut("Complete");
            }
            catch (Exception e)
            {
                doOut("Could not check for deleted files :  [" + e.Message + "]");
                if (debug)
                {
                    doOut(e.StackTrace);
                }
                Environment.Exit(1);
            }
        }

        /**
         * Converts backslashes to forward slashes
         * 
         * @param string s the folder
         * @return string the standardised folder
         */
        static string standardFolder(string s)
        {
            // Settings may use either slash. They are normalised here so that the folder text
            // matches the full names that GetFiles returns.
            s = s.Replace(@"\", "/");
            // Example: "C:\docs\in" becomes "C:/docs/in".
            return s;
        }


        /**
         * Output message to console and indexlog if 
         * indexing has been configured to log
         * 
         * @param string s 
         */
        public static void doOut(string s)
        {
            // Always goes to the console. It goes to the log only once indexLogging has been read
            // as true.
            Console.WriteLine(s);
            if (indexLogging)
            {
                StreamWriter w;
                // The log is opened and closed for every message, so everything written before an
                // Environment.Exit is already on disk.
                if (File.Exists(indexLogFile))
                {
                    w = File.AppendText(indexLogFile);
                }
                else
                {
                    w = File.CreateText(indexLogFile);
                }
                w.WriteLine(s);
                w.Close();
            }
        }

        /**
         * Sets the result file value of the collection's status
         * 
         * @param string s
         */
        public static void setStatus(string s)
        {
            // Loads the collection definition, sets four elements and saves it in place. Each
            // element must already exist, because a missing one makes SelectSingleNode return null
            // and the assignment throws.
            XmlDocument config = new XmlDocument();
            config.XmlResolver = null;
            config.Load(collectionDef);
            XmlNode n = config.SelectSingleNode("/collection/collectionstatus");
            n.InnerText = s;
            n = config.SelectSingleNode("/collection/numdocuments");
            // maxDocs opens the index, so setStatus needs indexFolder to point at a readable
            // index.
            n.InnerText = "" + maxDocs();
            n = config.SelectSingleNode("/collection/lastupdated");
            // Stored in dd-MMM-yyyy HH:mm:ss form, unlike the 14-digit stamps used in the index.
            n.InnerText = DateTime.Now.ToString("dd-MMM-yyyy HH:mm:ss");
            n = config.SelectSingleNode("/collection/lastlogfile");
            n.InnerText = indexLogFile;
            config.Save(collectionDef);
        }

        /**
         * Opens the collection and gets the maxdoc
         * number.        
         * @return int the max docs in the collection
         */
        public static int maxDocs()
        {           
            // Opens a reader only to take its MaxDoc value, then closes it. Main's document limit
            // checks and setStatus both use this count.
            IndexReader reader = IndexReader.Open(indexFolder);
            int max = reader.MaxDoc();
            reader.Close();
            return max;
        }
    }
}
