// Stand-in for the old search library's index API (SearchBlackBox.Luca.Index), written over
// Lucene.Net 4.8: only the members that the site and the indexer call.
using Lucene.Net.Analysis.Miscellaneous;
using Lucene.Net.Store;
using Lucene.Net.Util;
using SearchBlackBox.Luca.Analysis;
using SearchBlackBox.Luca.Documents;

namespace SearchBlackBox.Luca.Index
{
    public class Term
    {
        internal readonly Lucene.Net.Index.Term Inner;

        public Term(string field, string text)
        {
            Inner = new Lucene.Net.Index.Term(field, text);
        }
    }

    public class IndexWriter
    {
        /// <summary>The most tokens taken from one field of a document.</summary>
        public int maxFieldLength = 10000;

        private readonly Analyzer analyzer;
        private readonly Lucene.Net.Index.IndexWriter inner;

        /// <summary>create=true makes a new empty index; create=false appends and throws when there is none.</summary>
        public IndexWriter(string path, Analyzer a, bool create)
        {
            analyzer = a;
            Lucene.Net.Index.IndexWriterConfig config = new Lucene.Net.Index.IndexWriterConfig(LuceneVersion.LUCENE_48, a.Inner);
            config.OpenMode = create ? Lucene.Net.Index.OpenMode.CREATE : Lucene.Net.Index.OpenMode.APPEND;
            inner = new Lucene.Net.Index.IndexWriter(FSDirectory.Open(path), config);
            if (create) inner.Commit();
        }

        public void AddDocument(Document doc)
        {
            inner.AddDocument(doc.Inner, new LimitTokenCountAnalyzer(analyzer.Inner, maxFieldLength));
        }

        /// <summary>Merges the index into one segment.</summary>
        public void Optimize()
        {
            inner.ForceMerge(1);
        }

        public void Close()
        {
            inner.Dispose();
        }
    }

    public class IndexReader
    {
        private readonly Directory directory;
        private readonly Lucene.Net.Index.DirectoryReader inner;

        private IndexReader(string path)
        {
            directory = FSDirectory.Open(path);
            inner = Lucene.Net.Index.DirectoryReader.Open(directory);
        }

        /// <summary>Throws when the folder holds no index.</summary>
        public static IndexReader Open(string path)
        {
            return new IndexReader(path);
        }

        /// <summary>Removes every document that holds the term, and commits.</summary>
        public void Delete(Term term)
        {
            Lucene.Net.Index.IndexWriterConfig config = new Lucene.Net.Index.IndexWriterConfig(LuceneVersion.LUCENE_48, null);
            config.OpenMode = Lucene.Net.Index.OpenMode.APPEND;
            using (Lucene.Net.Index.IndexWriter writer = new Lucene.Net.Index.IndexWriter(directory, config))
            {
                writer.DeleteDocuments(term.Inner);
            }
        }

        public int MaxDoc()
        {
            return inner.MaxDoc;
        }

        public void Close()
        {
            inner.Dispose();
        }
    }
}
