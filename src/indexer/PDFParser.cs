namespace indexer
{
    /// <summary>
    /// genixml creates one before it extracts the text and calls nothing on it.
    /// </summary>
    class PDFParser
    {
    }
}
