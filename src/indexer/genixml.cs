/*
 * Builds one XML index record per PDF. genixmlfile opens the PDF with iTextSharp's PdfReader and
 * appends, in order, file properties, document info, bookmark titles, annotation contents, XMP
 * metadata and extracted text to the static xml string. It then writes that string to the output
 * file in a single raw write. getBookmark and getAnnotations return nothing; they append straight
 * into the same static field, so they only produce output between genixmlfile's opening and
 * closing tags. Text comes from external extractors chosen by the ExtractEngineA and
 * ExtractEngineB settings. The strip and xmlSafe helpers keep inserted values from breaking the
 * hand-built markup.
 */
using System;
using System.IO;
using System.Text;
using iTextSharp.text.pdf;
using System.Xml;
using System.Collections;
using System.Collections.Generic;
using System.util;

namespace indexer
{
    /// <summary>
    /// This module reads the PDFFile specified and takes all the info from iTextSharp and outputs it as XML, together with the text extracted from the file.
    /// </summary>
    class genixml
    {
        private static bool tryiTextFirst = false;

        private static int i;
        /// <summary>
        /// Shared accumulator for the record being built. Because it is static and the helpers
        /// write to it directly, only one record can be built at a time.
        /// </summary>
        private static string xml = "";
        private static string xmlMetadata = "";
        private static bool noThumbnailUseAlt = false;

        /// <summary>
        /// Here is where everything happens.  This method takes the pdfFile and writes its index record to xmlFileName; the thumbnail name and timestamp are stored in the record.
        /// </summary>
        public static bool genixmlfile(string pdfFile, string xmlFileName, string thumbNailFileName, string ts)
        {
            XmlWriterSettings xmlSettings = new XmlWriterSettings();
            xmlSettings.CheckCharacters = true;
            // Created before the try so that both exits can close it. If reading fails, the output
            // file still exists but holds none of the record.
            XmlWriter writer = XmlWriter.Create(xmlFileName, xmlSettings);

            byte[] OriginalMetadata = null;
            try
            {
                PdfReader reader = new PdfReader(pdfFile);
                // Reset here because the static field still holds the previous file's record.
                xml = "";
                if (tabuladxcl.debug) tabuladxcl.doOut(xmlFileName);


                // Passed to the engine 2 extractor as its page separator.
                string pageSep = "";

                // File-system times, not the dates stored inside the PDF.
                DateTime dt = System.IO.File.GetCreationTime(pdfFile);
                DateTime md = System.IO.File.GetLastWriteTime(pdfFile);
                    xml += "<pdfdocument>\n";
                xml += "<properties>\n";
                xml += "<collectionid>" + tabuladxcl.collectionID + "</collectionid>\n";
                xml += "<docid></docid>\n";
                xml += "<indextime>" + ts + "</indextime>\n";
                xml += "<path>" + tabuladxcl.xmlSafe(pdfFile) + "</path>\n";
                xml += "<thumbnailpath>" + tabuladxcl.xmlSafe(thumbNailFileName) + "</thumbnailpath>\n";
                xml += "<pages>" + reader.NumberOfPages.ToString() + "</pages>\n";
                xml += "<filesize>" + reader.FileLength.ToString() + "</filesize>\n";
                xml += "<wincreated>" + formatDate(dt) + "</wincreated>\n";
                xml += "<winmodified>" + formatDate(md) + "</winmodified>\n";
                xml += "<pdfversion>" + reader.PdfVersion + "</pdfversion>\n";
                xml += "<permissions>" + reader.Permissions + "</permissions>\n";
                xml += "</properties>\n";

                IEnumerator<KeyValuePair<string, string>> enumerator;

                // The enumerator is fetched even when indexDocInfo is off; in that case the
                // docinfo element is written empty.
                enumerator = reader.Info.GetEnumerator();
                xml += "<docinfo>\n";
                if (tabuladxcl.indexDocInfo)
                {
                    while (enumerator.MoveNext())
                    {
                        // Each Info key becomes an element name with markup characters and spaces
                        // removed, so a key "Created By" yields <CreatedBy>. The value is passed
                        // through xmlSafe, which turns & < > " ' into spaces.
                        xml += "<" + stripSpecialXMLCharacters(enumerator.Current.Key).Replace(" ", "") + ">";
                        xml += xmlSafe(enumerator.Current.Value);
                        xml += "</" + stripSpecialXMLCharacters(enumerator.Current.Key).Replace(" ", "") + ">\n";
                    }
                }
                xml += "</docinfo>\n";
                if (tabuladxcl.debug) tabuladxcl.doOut("Done Docinfo");

                xml += "<bookmarks>\n";
                IList<INullValueDictionary<string, object>> bookmarks;

                // Bookmark titles are flattened into one space-separated run of text, and their
                // nesting is not kept.
                bookmarks = SimpleBookmark.GetBookmark(reader);
                if (tabuladxcl.indexBookmarks) getBookmark(bookmarks, 0);
                xml += "</bookmarks>\n";
                if (tabuladxcl.debug) tabuladxcl.doOut("Done Bookmarks");

                xml += "<annotations>\n";
                if (tabuladxcl.indexAnnotations) getAnnotations(reader);
                xml += "</annotations>\n";
                if (tabuladxcl.debug) tabuladxcl.doOut("Done Annotations");

                // XMP bytes are decoded as UTF-8 and re-serialized by copyXmlFragment. Metadata
                // that fails to parse gives an empty xmlmetadata element rather than a broken
                // record.
                if (reader.Metadata != null) OriginalMetadata = reader.Metadata;
                xml += "<xmlmetadata>\n";
                if (OriginalMetadata != null && tabuladxcl.indexXMP) xml += copyXmlFragment(System.Text.Encoding.UTF8.GetString(OriginalMetadata));
                xml += "\n</xmlmetadata>\n";
                if (tabuladxcl.debug) tabuladxcl.doOut("Done XML Metadata");

                PDFParser parser = new PDFParser();
                // Extracted text is inserted without escaping; both extractors replace & < > " '
                // with spaces before returning it.
                xml += "<content>";
                string txt = "";
                bool parsingErr = false;
                try
                {
                    if (tabuladxcl.debug) tabuladxcl.doOut("ExtractEngineA:" + tabuladx.Properties.Settings.Default.ExtractEngineA);
                    // Setting "1" runs the external TFPconsole tool through textfrompdf and "2"
                    // uses pdf2txt. Any other value leaves txt empty, which sends control to
                    // engine B.
                    if (tabuladx.Properties.Settings.Default.ExtractEngineA == "1") txt = textfrompdf.ExtractText(pdfFile);
                    else if (tabuladx.Properties.Settings.Default.ExtractEngineA == "2") txt = pdf2txt.ConvertPDFtoTXT(pdfFile, reader.NumberOfPages, pageSep, xmlFileName);
                    else tabuladxcl.doOut("No A engine specified");
                } catch (Exception e)
                {
                    parsingErr = true;
                    if (tabuladxcl.debug) tabuladxcl.doOut("Error Extracting Text from PDF File " + pdfFile + " : " + e.Message);
                    if (tabuladxcl.debug) tabuladxcl.doOut(e.StackTrace);
                }

                // Engine B runs when A threw or returned empty text. If B is also empty or throws,
                // content is written empty and the method still returns true.
                if (parsingErr || txt == "")
                {
                    try
                    {
                        parsingErr = false;
                        if (txt == "") tabuladxcl.doOut("No contents found with ExtractEngineA, trying ExtractEngineB");
                        if (tabuladxcl.debug) tabuladxcl.doOut("ExtractEngineB:" + tabuladx.Properties.Settings.Default.ExtractEngineB);
                        if (tabuladx.Properties.Settings.Default.ExtractEngineB == "1") txt = textfrompdf.ExtractText(pdfFile);
                        else if (tabuladx.Properties.Settings.Default.ExtractEngineB == "2") txt = pdf2txt.ConvertPDFtoTXT(pdfFile, reader.NumberOfPages, pageSep, xmlFileName);
                        else tabuladxcl.doOut("No B engine specified");
                    }
                    catch (Exception e)
                    {
                        parsingErr = true;
                        tabuladxcl.doOut("Error Extracting Text from PDF File " + pdfFile + " : " + e.Message);
                        if (tabuladxcl.debug) tabuladxcl.doOut(e.StackTrace);
                    }
                }

                xml += txt;

                xml += "</content>";
               
                if (tabuladxcl.debug) tabuladxcl.doOut("Done Content");

                xml += "</pdfdocument>\n";
                // Characters XML does not allow are removed only here, once over the whole record,
                // just before the single raw write.
                writer.WriteRaw(stripNonValidXMLCharacters(xml));
            }
            catch (Exception e)
            {
                // Any failure outside the two extraction tries, such as a PDF that PdfReader
                // cannot open, closes the writer and returns false. The partly built xml is
                // discarded.
                tabuladxcl.doOut("Error Reading PDF File " + pdfFile + " : " + e.Message);
                if (tabuladxcl.debug) tabuladxcl.doOut(e.StackTrace);
                writer.Close();
                return false;
            }
            writer.Close();
            return true;
        }

        /// <summary>
        /// Pages are visited from 1 to NumberOfPages, since PdfReader page numbers start at 1, and
        /// pages without an Annots array are skipped. Each annotation's Contents is appended
        /// followed by a space.
        /// </summary>
        private static void getAnnotations(PdfReader reader)
        {
            Hashtable contentsKeys = new Hashtable();
            for (int i = 1; i <= reader.NumberOfPages; ++i)
            {
                PdfDictionary pageDict = reader.GetPageN(i);

                PdfArray array = (PdfArray)PdfReader.GetPdfObject(pageDict.Get(PdfName.Annots));
                if (array == null) continue;

                IList<PdfObject> annots = array.ArrayList;
                for (int j = 0; j < annots.Count; ++j)
                {
                    PdfObject pdfObj = annots[j];
                    {
                        PdfDictionary annotation = (PdfDictionary)PdfReader.GetPdfObject(pdfObj);
                        PdfName destination = (PdfName)annotation.Get(PdfName.Subtype);
                        // A missing Contents entry concatenates as an empty string, so only the
                        // space is appended. Otherwise the object's string form is appended with
                        // markup characters removed.
                        xml += stripSpecialXMLCharacters(annotation.Get(PdfName.Contents)+ " ");
                    }
                }
            }
        }

   

        /// <summary>
        /// Depth-first walk: each Title is appended followed by a space, then its Kids list is
        /// walked. Leaf bookmarks have a null Kids list, which ends the recursion at the first
        /// check.
        /// </summary>
        static private void getBookmark(IList<INullValueDictionary<string, object>> b, int level)
        {
            if (b == null) return;
            if (b != null)
            {
                for (int i = 0; i < b.Count; i++)
                {
                    INullValueDictionary<string, object> k = b[i];
                    xml = xml + stripSpecialXMLCharacters((string)k["Title"]) + " ";
                    IList<INullValueDictionary<string, object>> kidBookmarks = (IList<INullValueDictionary<string, object>>)k["Kids"];
                    getBookmark(kidBookmarks, level + 1);
                }
            }
        }

        /// <summary>
        /// Used to convert the internal .Net datetime fields/properties to the format YYYYMMDDHHMMSS
        /// </summary>
        /// <param name="dt"></param>
        /// <returns></returns>
        public static string formatDate(DateTime dt)
        {

            string temp;
            try
            {
                // The sortable "s" pattern gives yyyy-MM-ddTHH:mm:ss. Removing '-', 'T' and ':'
                // leaves 14 digits in YYYYMMDDHHMMSS order.
                temp = dt.ToString("s");
                temp = temp.Replace("-", "");
                temp = temp.Replace("T", "");
                temp = temp.Replace(":", "");
            }
            catch
            {
                return ("");
            }
            return temp;
        }

        /// <summary>
        /// Copies XMP text through a reader and writer pair in fragment mode, so it can sit inside
        /// xmlmetadata without its own XML declaration. DTDs are ignored and no resolver is set, so
        /// no external resources are fetched. Only XmlException is caught; any other failure
        /// reaches genixmlfile's outer catch and fails the whole record.
        /// </summary>
        private static string copyXmlFragment(string s)
        {
            StringBuilder sb = new StringBuilder();
            XmlReaderSettings readerSettings = new XmlReaderSettings();
            readerSettings.ConformanceLevel = ConformanceLevel.Fragment;
            readerSettings.DtdProcessing = DtdProcessing.Ignore;
            readerSettings.XmlResolver = null;
            readerSettings.CheckCharacters = false;
            XmlWriterSettings writerSettings = new XmlWriterSettings();
            writerSettings.ConformanceLevel = ConformanceLevel.Fragment;
            writerSettings.OmitXmlDeclaration = true;
            writerSettings.CheckCharacters = false;
            try
            {
                using (XmlReader r = XmlReader.Create(new StringReader(s), readerSettings))
                using (XmlWriter w = XmlWriter.Create(sb, writerSettings))
                {
                    // With defattr true, default attributes are written as well, and every node
                    // the reader yields is copied into sb.
                    w.WriteNode(r, true);
                }
            }
            catch (XmlException)
            {
                return "";
            }
            return sb.ToString();
        }

        /// <summary>
        /// Replaces the five XML special characters with spaces rather than escaping them, so "A
        /// &amp; B" becomes "A   B". s must not be null, because Replace is called on it.
        /// </summary>
        public static string xmlSafe(string s)
        {
            s = s.Replace('&', ' ');
            s = s.Replace('<', ' ');
            s = s.Replace('>', ' ');
            s = s.Replace('\"', ' ');
            s = s.Replace('\'', ' ');
            return (s);
        }

        /// <summary>
        /// Keeps tab, LF, CR, U+0020–U+D7FF, U+E000–U+FFFD and surrogate halves that belong to a
        /// valid pair. A lone surrogate, U+FFFE or a control character such as U+0001 is dropped.
        /// </summary>
        public static string stripNonValidXMLCharacters(string s)
        {
            // Capacity and maximum capacity both equal s.Length, which is enough because
            // characters are only ever removed.
            StringBuilder phrase = new StringBuilder(s.Length, s.Length);
            char[] charArray = s.ToCharArray();
            if (string.IsNullOrEmpty(s)) return string.Empty;
            for (var i = 0; i < charArray.Length; i++)
            {

                var ch = charArray[i];

                if (
                    (ch == 0x9 /* == '\t' == 9   */) ||
                    (ch == 0xA /* == '\n' == 10  */) ||
                    (ch == 0xD /* == '\r' == 13  */) ||
                    ((ch >= 0x20) && (ch <= 0xD7FF)) ||
                    ((ch >= 0xE000) && (ch <= 0xFFFD)) ||
                    // #x10000 through #x10FFFF come as a high and a low surrogate
                    char.IsSurrogatePair(s, i) || (i > 0 && char.IsSurrogatePair(s, i - 1)))
                    phrase.Append(ch);
            }
            return phrase.ToString();
        }

        /// <summary>
        /// Keeps the same character ranges as stripNonValidXMLCharacters but also drops &lt; &gt;
        /// &amp; [ ] " ' outright, so "Author&lt;x&gt;" becomes "Authorx". It is used on element
        /// names and on bookmark and annotation text.
        /// </summary>
        public static string stripSpecialXMLCharacters(string s)
        {
            if (s == "") return s;
            var phrase = new StringBuilder(s.Length, s.Length);
            var charArray = s.ToCharArray();

            if (string.IsNullOrEmpty(s)) return string.Empty;

            for (var i = 0; i < charArray.Length; i++)
            {
                var ch = charArray[i];

                if (
                    (ch == 0x9 /* == '\t' == 9   */) ||
                    (ch == 0xA /* == '\n' == 10  */) ||
                    (ch == 0xD /* == '\r' == 13  */) ||
                    ((ch >= 0x20) && (ch <= 0xD7FF)) ||
                    ((ch >= 0xE000) && (ch <= 0xFFFD)) ||
                    ((ch >= 0x10000) && (ch <= 0x10FFFF)))
                    if (
                          ch != '<' &&
                          ch != '>' &&
                          ch != '&' &&
                          ch != '[' &&
                          ch != ']' &&
                          ch != '"' &&
                          ch != '\''
                        )
                        phrase.Append(ch);
            }

            return phrase.ToString();
        }

    }
}
