/*
 * Command-line host that requires exactly three arguments and copies them in order into the
 * execution options along with a new SvcLogger. It then runs a DevUseAnalyzerTask that has no
 * dependencies.
 */
using System;
using System.Collections.Generic;

using AnalyzerTask;
using DevUseAnalyzer;
using Intel.SUR.Common;

namespace DevUseRunner
{
    // the analyzer host's part: builds the options and runs the task
    public class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.Error.WriteLine("usage: DevUseRunner <IDC database file> <output folder> <system guid>");
                return 1;
            }
            AnalyzerTaskExecutionOptions options = new AnalyzerTaskExecutionOptions();
            options.IdcDatabaseFilename = args[0];
            options.CollectorDataLocation = args[1];
            options.SystemGuid = args[2];
            options.Logger = new SvcLogger();
            new DevUseAnalyzerTask(new List<string>()).Execute(options);
            // Returns 0 whenever Execute returns, and the tests expect 0 even when the database
            // file is missing.
            return 0;
        }
    }
}
