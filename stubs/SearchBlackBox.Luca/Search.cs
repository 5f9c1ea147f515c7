// Stand-in for the old search library's search, highlight and query parser API
// (SearchBlackBox.Luca.Search, .Search.Highlight, .QueryParsers), written over Lucene.Net 4.8:
// only the members that the site and the indexer call.
using System;
using Lucene.Net.Store;
using Lucene.Net.Util;
using SearchBlackBox.Luca.Analysis;
using SearchBlackBox.Luca.Documents;
using SearchBlackBox.Luca.Index;

namespace SearchBlackBox.Luca.Search
{
    public class Query
    {
        internal readonly Lucene.Net.Search.Query Inner;

        internal Query(Lucene.Net.Search.Query inner)
        {
            Inner = inner;
        }
    }

    public class TermQuery : Query
    {
        public TermQuery(Term term)
            : base(new Lucene.Net.Search.TermQuery(term.Inner))
        {
        }
    }

    /// <summary>All the documents that a query found, best score first.</summary>
    public class Hits
    {
        private readonly Lucene.Net.Search.IndexSearcher searcher;
        private readonly Lucene.Net.Search.ScoreDoc[] scoreDocs;

        internal Hits(Lucene.Net.Search.IndexSearcher searcher, Lucene.Net.Search.ScoreDoc[] scoreDocs)
        {
            this.searcher = searcher;
            this.scoreDocs = scoreDocs;
        }

        public int Length()
        {
            return scoreDocs.Length;
        }

        public Document Doc(int n)
        {
            return new Document(searcher.Doc(scoreDocs[n].Doc));
        }
    }

    public class IndexSearcher
    {
        private readonly Lucene.Net.Index.DirectoryReader reader;
        private readonly Lucene.Net.Search.IndexSearcher inner;

        public IndexSearcher(string path)
        {
            reader = Lucene.Net.Index.DirectoryReader.Open(FSDirectory.Open(path));
            inner = new Lucene.Net.Search.IndexSearcher(reader);
        }

        public Hits Search(Query query)
        {
            return new Hits(inner, inner.Search(query.Inner, Math.Max(1, reader.MaxDoc)).ScoreDocs);
        }

        public void Close()
        {
            reader.Dispose();
        }
    }
}

namespace SearchBlackBox.Luca.Search.Highlight
{
    public class QueryScorer
    {
        internal readonly Lucene.Net.Search.Highlight.QueryScorer Inner;

        public QueryScorer(Query query)
        {
            Inner = new Lucene.Net.Search.Highlight.QueryScorer(query.Inner);
        }
    }

    public class SimpleFragmenter
    {
        internal readonly Lucene.Net.Search.Highlight.SimpleFragmenter Inner;

        public SimpleFragmenter(int fragmentSize)
        {
            Inner = new Lucene.Net.Search.Highlight.SimpleFragmenter(fragmentSize);
        }
    }

    /// <summary>Picks the best fragments of a text, escapes their markup characters and wraps the matches in &lt;B&gt; &lt;/B&gt;.</summary>
    public class Highlighter
    {
        private readonly Lucene.Net.Search.Highlight.Highlighter inner;

        public Highlighter(QueryScorer scorer)
        {
            // Unlike Lucene's Highlighter(QueryScorer), which pairs the same <B> formatter with
            // DefaultEncoder and leaves the text unescaped, this stub passes SimpleHTMLEncoder.
            inner = new Lucene.Net.Search.Highlight.Highlighter(new Lucene.Net.Search.Highlight.SimpleHTMLFormatter("<B>", "</B>"), new Lucene.Net.Search.Highlight.SimpleHTMLEncoder(), scorer.Inner);
        }

        public void SetTextFragmenter(SimpleFragmenter fragmenter)
        {
            inner.TextFragmenter = fragmenter.Inner;
        }

        public void SetMaxDocBytesToAnalyze(int bytes)
        {
            inner.MaxDocCharsToAnalyze = bytes;
        }

        public string GetBestFragments(TokenStream tokenStream, string text, int maxFragments, string separator)
        {
            return inner.GetBestFragments(tokenStream.Inner, text, maxFragments, separator);
        }
    }
}

namespace SearchBlackBox.Luca.QueryParsers
{
    public class QueryParser
    {
        private readonly Lucene.Net.QueryParsers.Classic.QueryParser inner;

        public QueryParser(string field, Analyzer analyzer)
        {
            inner = new Lucene.Net.QueryParsers.Classic.QueryParser(LuceneVersion.LUCENE_48, field, analyzer.Inner);
        }

        /// <summary>1 makes AND the default operator, 0 OR.</summary>
        public void SetOperator(int op)
        {
            inner.DefaultOperator = op == 1 ? Lucene.Net.QueryParsers.Classic.Operator.AND : Lucene.Net.QueryParsers.Classic.Operator.OR;
        }

        /// <summary>Throws on bad syntax, with the parser's message.</summary>
        public Search.Query Parse(string query)
        {
            return new Search.Query(inner.Parse(query));
        }
    }
}

namespace SearchBlackBox.Luca.Store
{
    // Named by a using line only.
    internal static class Store
    {
    }
}
