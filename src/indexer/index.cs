/*
 * Turns one XML file that describes a document into a single search-index document. indexFile
 * walks the file with one XmlTextReader and adds the inner markup of content, bookmarks and
 * annotations elements as fields. It passes the outer XML of docinfo, properties and xmlmetadata
 * subtrees to doDocInfo, doProperties and doXMP, which each parse it on their own reader. XMP
 * mapping goes through three static dictionaries in stages: loadXMPIndex reads configured
 * "uri:field,indexName" pairs, addNameSpace turns them into "prefix:field" keys as xmlns
 * declarations are met, and checkXMPIndex adds a field when a lowercased name matches. indexFile
 * clears the dictionaries before each file and adds the document to the writer only after the
 * whole file has been read.
 */
using System;
using System.Collections.Generic;
using System.Text;

using System.IO;
using System.Xml;

using SearchBlackBox.Luca.Index;
using SearchBlackBox.Luca.Documents;


namespace indexer
{
    class index
    {

        /// <summary>
        /// Prefix to namespace URI, as declared in the XMP being read. These three dictionaries are
        /// static and hold one file's state at a time.
        /// </summary>
        private static Dictionary<string, string> XMPNameSpace = new Dictionary<string, string>();
        /// <summary>
        /// Configured "namespaceURI:field" to index field name, filled by loadXMPIndex.
        /// </summary>
        private static Dictionary<string, string> XMPIndex = new Dictionary<string, string>();
        /// <summary>
        /// "prefix:field" to index field name, built by addNameSpace. checkXMPIndex looks names up
        /// here.
        /// </summary>
        private static Dictionary<string, string> XMPIndexList = new Dictionary<string, string>();
        
        
        public static void checkXMPIndex(string key, string value, Document doc)
        {
            // Dictionary keys are unique, so at most one field is added per call. A name with no
            // entry adds nothing.
            foreach (KeyValuePair<string, string> pair in XMPIndexList)
            {
                if (pair.Key == key)
                {
                    doc.Add(Field.Text(pair.Value, value));

                    if (tabuladxcl.debug) tabuladxcl.doOut("ADDING INDEX {0}, {1}" + pair.Value + value);
                }
            }
        }


        public static void loadXMPIndex()
        {
            // An empty setting leaves XMPIndex empty, so no XMP value is ever indexed.
            if (tabuladxcl.xmpFields == "") return;

            string[] list = tabuladxcl.xmpFields.Split(';');
            for (int i=0; i< list.Length; i++)
            {
                // Each entry must contain a comma; without one, pair[1] throws and indexFile's
                // catch reports the file as not indexed.
                string[] pair = list[i].Split(',');
                if (tabuladxcl.debug) tabuladxcl.doOut("XMP Field "+pair[0] + " -  " + pair[1]);
                // Add throws on a repeated "uri:field" key, which also ends indexing of the file.
                XMPIndex.Add(pair[0], pair[1]);
            }
        }



        /// <summary>
        /// Must run after loadXMPIndex, since only fields already in XMPIndex get a prefixed key.
        /// Example: with XMPIndex "urn:a:b:title" -&gt; "doctitle", the call ("dc", "urn:a:b") adds
        /// "dc:title" -&gt; "doctitle". A prefix declared again takes the later URI.
        /// </summary>
        public static void addNameSpace(string name, string value)
        {
            XMPNameSpace[name] = value;

            string ns;
            string field;

            foreach (KeyValuePair<string, string> pair in XMPIndex)
            {
                // A key with no colon makes LastIndexOf return -1 and Substring throw.
                ns = pair.Key.Substring(0, pair.Key.LastIndexOf(":"));
                field = pair.Key.Substring(pair.Key.LastIndexOf(":") + 1);
                
                // The URI comparison is exact and case-sensitive. Only attribute names are
                // lowercased, never values.
                if (value == ns)
                {
                    XMPIndexList[name + ":" + field] = pair.Value;
                    
                }
            }
        }

         /// <summary>
         /// Debug dumps of the built lookup tables. They print nothing unless debug is on.
         /// </summary>
         public static void listXMPIndex()
         {
             foreach (KeyValuePair<string, string> pair in XMPIndexList)
             {
                 if (tabuladxcl.debug) tabuladxcl.doOut("Key = {0} + Value = {1}" + pair.Key + pair.Value);
             }
         }

        public static void listNameSpace()
        {
            foreach (KeyValuePair<string, string> pair in XMPNameSpace)
            {
                if (tabuladxcl.debug) tabuladxcl.doOut("Key = {0} + Value = {1}" + pair.Key + pair.Value);
            }
        }

        public static void doXMP(string xmp,Document doc)
        {
            string content;
            string element = "";

            try
            {
                XmlTextReader reader = new XmlTextReader(new StringReader(xmp));

                while (reader.Read())
                {
                    // The name test is case-sensitive and skips the root's attributes, so
                    // namespaces declared on the xmlmetadata element itself are never registered.
                    if (reader.NodeType == XmlNodeType.Element && reader.Name != "xmlmetadata")
                    {
                        if (reader.HasAttributes)
                        {
                            for (int i = 0; i < reader.AttributeCount; i++)
                            {
                                reader.MoveToAttribute(i); // Go To the i-th attribute.
                                // Lowercasing means a configured field name matches only if it is
                                // lowercase, since addNameSpace keeps its case. For example
                                // "Title" in the setting never matches "dc:title".
                                element = reader.Name.ToLower();

                                if (element.Length >= 6 && element.Substring(0, 6) == "xmlns:")
                                {
                                    element = element.Substring(6);
                                    content = reader.GetAttribute(i);
                                    // Attributes are handled in document order, so an attribute
                                    // that comes before the xmlns declaration it needs is looked
                                    // up before that prefix is known.
                                    addNameSpace(element, content);
                                }
                                else
                                {
                                    content = reader.GetAttribute(i);
                                    // An ordinary attribute such as "dc:title" is indexed directly
                                    // under its mapped field.
                                    checkXMPIndex(element, content, doc);
                                }
                            }
                        }

                        // MoveToAttribute left the reader on an attribute, so it goes back to the
                        // element for its Name. Only text that directly follows the start tag is
                        // indexed, by the next iteration. Nested child elements are reached by
                        // later iterations.
                        reader.MoveToElement();
                        element = reader.Name.ToLower();
                    }
                    else if (reader.NodeType == XmlNodeType.Text)
                    {
                        content = reader.Value;
                        // The text is indexed under the name of the enclosing start tag, or under
                        // "" (which matches nothing) once that name has been reset.
                        checkXMPIndex(element, content, doc);

                        if (tabuladxcl.debug) tabuladxcl.doOut("XMP Element :(" + element + "/" + content + ")");

                    }
                    // Past any other node, or an empty element, no text follows a start tag.
                    if (reader.NodeType != XmlNodeType.Element || reader.IsEmptyElement) element = "";

                }
            }
            catch (Exception Ex)
            {
                // Fields added before the error stay in the document, and the rest of the XMP is
                // skipped.
                tabuladxcl.doOut("Error Processing XMP");
                if (tabuladxcl.debug) tabuladxcl.doOut(Ex.StackTrace);
            }
        }


        public static void doDocInfo(string docInfo, Document doc)
        {
            string content;
            string element;
            XmlTextReader docInfoReader = new XmlTextReader(new StringReader(docInfo));

            while (docInfoReader.Read())
            {
                // readXml consumes each child's subtree, so only direct children become fields.
                // Deeper elements appear as markup inside their parent's value.
                if (docInfoReader.NodeType == XmlNodeType.Element && docInfoReader.Name != "docinfo")
                {
                    element = docInfoReader.Name.ToLower();
                    // The raw inner markup, with entities still escaped. The reader stops on the
                    // element's end tag, so the next Read reaches the following element.
                    content = readXml(docInfoReader, false);
                    if (tabuladxcl.debug) tabuladxcl.doOut("DocInfo Element :("+element+"/"+content+")");

                    // No catch here: a parse error propagates to indexFile, and the whole document
                    // is then not added.
                    doc.Add(Field.Text(element, content));
                }
            }

        }


        public static void doProperties(string properties, Document doc)
        {
            string content;
            string element;
            XmlTextReader propertiesReader = new XmlTextReader(new StringReader(properties));

            while (propertiesReader.Read())
            {
                if (propertiesReader.NodeType == XmlNodeType.Element && propertiesReader.Name != "properties")
                {
                    element = propertiesReader.Name.ToLower();
                    // The inner markup keeps entities escaped, so "&amp;" is turned back into "&"
                    // before the value is stored.
                    content = readXml(propertiesReader, false).Replace( "&amp;","&");

                    // Example: <wincreated> is added with Field.Text, while a <title> property
                    // goes through Field.Keyword. Both use the lowercased element name.
                    if (element == "winmodified" || element == "wincreated")
                        doc.Add(Field.Text(element, content));
                    else
                        doc.Add(Field.Keyword(element, content));
                    
                }
            }
        }



        public static void indexFile(IndexWriter writer, string fileName)
        {
            XmlTextReader reader = null;
            try
            {
                

                // Sets the writer's field-length limit to the largest int before any field is
                // added.
                writer.maxFieldLength = int.MaxValue;

                // The dictionaries are static, so leftovers from a previous file would be matched
                // here. XMPIndex must also be empty, or loadXMPIndex's Add would throw on every
                // configured key.
                XMPNameSpace.Clear();
                XMPIndex.Clear();
                XMPIndexList.Clear();

                loadXMPIndex();

                reader = new XmlTextReader(fileName);
                // With no resolver, external resources such as DTDs referenced by the file are not
                // fetched.
                reader.XmlResolver = null;
                // With normalization off, attribute values and line endings are left as written,
                // and numeric character references are not range-checked.
                reader.Normalization = false;

                if (tabuladxcl.debug) tabuladxcl.doOut("Normalization=" + reader.Normalization);
                string contents;
                string bookmarks;
                string annotations;

                Document doc = new Document();

                while (reader.Read())
                {
                    switch (reader.NodeType)
                    {
                        case XmlNodeType.Element:

                            // This matches a "content" element at any depth that is not inside an
                            // already consumed subtree. The field holds raw inner markup, tags
                            // included.
                            if (reader.Name == "content")
                            {
                                contents = readXml(reader, false);
                                doc.Add(Field.Text("contents", contents));
                            }

                            if (reader.Name == "bookmarks")
                            {
                                bookmarks = readXml(reader, false);
                                if (tabuladxcl.debug) tabuladxcl.doOut("Adding Bookmarks");
                                doc.Add(Field.Text("bookmarks", bookmarks));
                            }

                            if (reader.Name == "annotations")
                            {
                                annotations = readXml(reader, false);
                                if (tabuladxcl.debug) tabuladxcl.doOut("Adding annotations");
                                doc.Add(Field.Text("annotations", annotations));

                            }
                            else
                            {

                                // Runs for every element except "annotations". Each helper
                                // receives the element's whole outer XML and reads it on its own
                                // reader. Each read leaves the file's reader on the element's end
                                // tag, so the next Read reaches the following section.
                                if (reader.Name == "docinfo")
                                {
                                    if (tabuladxcl.debug) tabuladxcl.doOut("Adding Docinfo");
                                    doDocInfo(readXml(reader, true), doc);
                                }
                                else if (reader.Name == "properties")
                                {
                                    if (tabuladxcl.debug) tabuladxcl.doOut("Adding Properties");
                                    doProperties(readXml(reader, true), doc);
                                }
                                else if (reader.Name == "xmlmetadata")
                                {
                                    if (tabuladxcl.debug) tabuladxcl.doOut("Adding XMP");
                                    try
                                    {
                                        // doXMP catches its own parse errors, so this catch only
                                        // sees failures from readXml.
                                        doXMP(readXml(reader, true), doc);
                                    }
                                    catch (Exception Ex)
                                    {
                                        tabuladxcl.doOut("Warning : Could not index XMP for this document because of the following : " + Ex.Message);
                                    }

                                }
                            }
                            break;
                        case XmlNodeType.Text:
                            break;
                        case XmlNodeType.EndElement:
                            break;
                        case XmlNodeType.Attribute:
                            break;
                    }
                }
                reader.Close();
                // Reached only if every section was read without an exception.
                writer.AddDocument(doc);

                tabuladxcl.doOut("Completed Indexing Document." );
            }
            catch (Exception ex)
            {
                // On any failure the reader is closed and nothing is added, even if fields were
                // already collected.
                if (reader != null) reader.Close();
                tabuladxcl.doOut("Error Indexing File "+ex.Message);
                if (tabuladxcl.debug) tabuladxcl.doOut(ex.StackTrace);
            }

        }


        /// <summary>
        /// The inner (or outer) XML of the element the reader is on. It is read through a subtree,
        /// so the reader stops on the element's end tag rather than on the node after it.
        /// </summary>
        static string readXml(XmlReader reader, bool outer)
        {
            using (XmlReader element = reader.ReadSubtree())
            {
                // A fresh subtree reader is in its initial state, where ReadInnerXml and
                // ReadOuterXml return "". MoveToContent places it on the element first.
                element.MoveToContent();
                return outer ? element.ReadOuterXml() : element.ReadInnerXml();
            }
        }

        public static string stripSpecialXMLCharacters(string s)
        {

            if (s == "") return s;
            // Characters are only ever dropped, never added, so the output can't exceed the fixed
            // maximum capacity of s.Length.
            StringBuilder sb = new StringBuilder(s.Length, s.Length);
            char c;
            char[] arr = s.ToCharArray();

            if (string.IsNullOrEmpty(s))
                return string.Empty;

            for (var j = 0; j < arr.Length; j++)
            {
                c = arr[j];
                switch (c)
                {
                    // Tab, newline and carriage return leave the switch by break and are appended.
                    case '\t':
                    case '\n':
                    case '\r':
                        break;

                    default:
                        if ((c < 0x0020) || (c > 0xD7FF && c < 0xE000) || (c > 0xFFFD && c < 0x10000) || (c > 0x10FFFF))
                        {
                            // don't allow
                            // just cycle loop and continue without writing char
                            continue;
                        }
                        break;


                    // C# matches case labels regardless of their order, so these characters reach
                    // this case, not default. Example: "x<y & 'z'" becomes "xy  z".
                    case '<':
                    case '>':
                    case '&':
                    case '"':
                    case '\'':
                        // cannot be in XML,
                        // just cycle loop and continue without writing char
                        continue;
                }
                sb.Append(c);
            }
            return sb.ToString();

        }
    }
}
