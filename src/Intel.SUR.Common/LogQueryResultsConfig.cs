namespace Intel.SUR.Common
{
    public class LogQueryResultsConfig
    {
        // written before each row
        public string Prefix;
        /// <summary>
        /// Must exist already; the writer does not create folders.
        /// </summary>
        public string DirectoryPath;
        // the file is DirectoryPath/FilenamePrefix.txt
        public string FilenamePrefix;
        public string Query;
    }
}
