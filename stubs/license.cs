// Stand-in for the licence check, compiled into the site and the indexer. It always refuses: no
// key passes it, so every run is a trial limited to trialMaxDocs documents.
namespace tabuladx
{
    public static class license
    {
        public const int trialMaxDocs = 50;
        public static bool hasLimit = true;
        public static int maxDocs = trialMaxDocs;

        public static bool KeyValidate(string key, ref string message)
        {
            if (string.IsNullOrEmpty(key))
                message = "No licence key has been entered. This is a trial, limited to " + trialMaxDocs + " documents.";
            else
                message = "The licence key is not valid. This is a trial, limited to " + trialMaxDocs + " documents.";
            return false;
        }
    }
}
