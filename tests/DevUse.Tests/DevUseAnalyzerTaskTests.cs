/*
 * xUnit tests that build a SQLite database from a sample script in a fresh temporary folder. They
 * run the DevUseRunner entry point on it with that same folder as output, then check the result
 * files and the text written to standard error. Each test gets its own instance and therefore its
 * own folder, which Dispose deletes recursively.
 */
using System;
using System.IO;

using DevUseAnalyzer;
using DevUseRunner;
using Microsoft.Data.Sqlite;
using Xunit;

namespace DevUse.Tests
{
    // one class: the tests read standard error, so they must not run side by side
    public class DevUseAnalyzerTaskTests : IDisposable
    {
        private const string SystemGuid = "SYS-0001";
        private readonly string dir = Directory.CreateTempSubdirectory("devuse").FullName;

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        // the database made from stubs/idc_sample.sql, then the given statements
        private string SampleDatabase(string change = "")
        {
            string database = Path.Combine(dir, "idc.db");
            // Pooling is off so the file is closed when the connection is disposed, which lets
            // Dispose delete the folder.
            using (SqliteConnection connection = new SqliteConnection($"Data Source={database};Pooling=False"))
            {
                connection.Open();
                SqliteCommand command = connection.CreateCommand();
                // Extra statements run after the sample script in the same command, so a DELETE
                // can remove a row the script inserted.
                command.CommandText = File.ReadAllText("idc_sample.sql") + change;
                command.ExecuteNonQuery();
            }
            return database;
        }

        // runs the runner as the host does and gives what it wrote to standard error
        private string Run(string database)
        {
            TextWriter stderr = Console.Error;
            StringWriter captured = new StringWriter();
            Console.SetError(captured);
            try
            {
                // Main must return 0 even in the tests where a part of the task fails.
                Assert.Equal(0, Program.Main(new[] { database, dir, SystemGuid }));
            }
            finally
            {
                // Standard error is restored in finally, even if the assertion fails.
                Console.SetError(stderr);
            }
            return captured.ToString();
        }

        private string Result(string name)
        {
            return File.ReadAllText(Path.Combine(dir, name + ".txt")).Replace('\u0001', '|');
        }

        [Fact]
        public void KnownDevicesCountUseUntilRemovalSleepOrClose()
        {
            Run(SampleDatabase());
            Assert.Equal(
                "SYS-0001|2026-11-02 10:45:00|{KBD}|USB\\VID_046D|Keyboard|3600|1\n" +
                "SYS-0001|2026-11-02 11:00:00|{MOUSE}|USB\\VID_045E|Mouse|7200|4\n",
                Result(DevUseAnalyzerTask.V8DEVUSE4KNOWN));
        }

        [Fact]
        public void TwoInOneStatesInTimeOrder()
        {
            Run(SampleDatabase());
            Assert.Equal(
                "SYS-0001|2026-11-02 08:05:00|NT\n" +
                "SYS-0001|2026-11-02 09:30:00|T\n" +
                "SYS-0001|2026-11-02 10:20:00|U\n",
                Result(DevUseAnalyzerTask.V8DEVUSE2IN1));
        }

        [Fact]
        public void KnownDevicesFailureIsReportedAndTwoInOneStillRuns()
        {
            // Removing this metadata row makes the known-devices part report a Fatal error, while
            // the two-in-one file is still written.
            string stderr = Run(SampleDatabase("DELETE FROM DB_META_DATA WHERE KEY = 'CLOSE_TIME_LOCAL';"));
            Assert.Matches("Fatal.*DevUseForKnown", stderr);
            Assert.False(File.Exists(Path.Combine(dir, DevUseAnalyzerTask.V8DEVUSE4KNOWN + ".txt")));
            Assert.StartsWith("SYS-0001|2026-11-02 08:05:00|NT\n", Result(DevUseAnalyzerTask.V8DEVUSE2IN1));
        }

        [Fact]
        public void MissingDatabaseIsReportedByBothPartsAndNotCreated()
        {
            string stderr = Run(Path.Combine(dir, "missing.db"));
            Assert.Matches("Fatal.*DevUseForKnown", stderr);
            Assert.Matches("Fatal.*DevUse2in1", stderr);
            // The folder stays empty: the read-only open does not create missing.db, and no result
            // file is written.
            Assert.Empty(Directory.GetFileSystemEntries(dir));
        }
    }
}
