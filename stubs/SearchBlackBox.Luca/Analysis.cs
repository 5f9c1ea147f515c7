// Stand-in for the old search library's analysis API (SearchBlackBox.Luca.Analysis), written over
// Lucene.Net 4.8: only the members that the site and the indexer call.
using System.IO;
using Lucene.Net.Util;

namespace SearchBlackBox.Luca.Analysis
{
    public abstract class Analyzer
    {
        internal readonly Lucene.Net.Analysis.Analyzer Inner;

        protected Analyzer(Lucene.Net.Analysis.Analyzer inner)
        {
            Inner = inner;
        }

        public TokenStream TokenStream(string field, TextReader reader)
        {
            return new TokenStream(Inner.GetTokenStream(field, reader));
        }
    }

    public class TokenStream
    {
        internal readonly Lucene.Net.Analysis.TokenStream Inner;

        internal TokenStream(Lucene.Net.Analysis.TokenStream inner)
        {
            Inner = inner;
        }
    }
}

namespace SearchBlackBox.Luca.Analysis.Standard
{
    /// <summary>Standard tokenizer, lower case, English stop words.</summary>
    public class StandardAnalyzer : Analyzer
    {
        public StandardAnalyzer()
            : base(new Lucene.Net.Analysis.Standard.StandardAnalyzer(LuceneVersion.LUCENE_48))
        {
        }
    }
}
