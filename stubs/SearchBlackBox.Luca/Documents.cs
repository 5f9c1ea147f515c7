// Stand-in for the old search library's document API (SearchBlackBox.Luca.Documents), written over
// Lucene.Net 4.8: only the members that the site and the indexer call.
namespace SearchBlackBox.Luca.Documents
{
    public class Document
    {
        internal readonly Lucene.Net.Documents.Document Inner;

        public Document()
            : this(new Lucene.Net.Documents.Document())
        {
        }

        internal Document(Lucene.Net.Documents.Document inner)
        {
            Inner = inner;
        }

        public void Add(Field field)
        {
            Inner.Add(field.Inner);
        }

        /// <summary>The stored value, null when the document has none.</summary>
        public string Get(string name)
        {
            return Inner.Get(name);
        }
    }

    public class Field
    {
        internal readonly Lucene.Net.Documents.Field Inner;

        private Field(Lucene.Net.Documents.Field inner)
        {
            Inner = inner;
        }

        /// <summary>Stored, indexed and tokenized.</summary>
        public static Field Text(string name, string value)
        {
            return new Field(new Lucene.Net.Documents.TextField(name, value, Lucene.Net.Documents.Field.Store.YES));
        }

        /// <summary>Stored, and indexed as one untokenized term.</summary>
        public static Field Keyword(string name, string value)
        {
            return new Field(new Lucene.Net.Documents.StringField(name, value, Lucene.Net.Documents.Field.Store.YES));
        }
    }
}
