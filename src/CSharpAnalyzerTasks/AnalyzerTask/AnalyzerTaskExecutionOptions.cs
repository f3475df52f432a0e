using Intel.SUR.Common;

namespace AnalyzerTask
{
    public class AnalyzerTaskExecutionOptions
    {
        /// <summary>
        /// The database must already exist, because it is opened read-only.
        /// </summary>
        public string IdcDatabaseFilename;
        // the folder that result files are written to
        public string CollectorDataLocation;
        public string SystemGuid;
        public SvcLogger Logger;
    }
}
