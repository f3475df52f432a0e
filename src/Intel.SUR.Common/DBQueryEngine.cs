/*
 * Wraps one SQLite connection to an IDC database. InitDBConnection must run first. After that,
 * RetrieveTableData reads a query's rows into an in-memory DataTable, and LogQueryResults writes
 * that table as a text file of separator-joined lines. GetV8RowHeader builds a prefix made of the
 * system guid and a separator. Dispose releases the connection and does nothing if no connection
 * was opened.
 */
using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;

using Microsoft.Data.Sqlite;

namespace Intel.SUR.Common
{
    public class DBQueryEngine : IDisposable
    {
        private SqliteConnection connection;

        // opens an existing IDC database read-only
        public void InitDBConnection(string filename, SvcLogger logger)
        {
            SqliteConnectionStringBuilder builder = new SqliteConnectionStringBuilder();
            builder.DataSource = filename;
            builder.Mode = SqliteOpenMode.ReadOnly;
            // With pooling off, disposing the connection actually closes the file, so the database
            // can be deleted afterwards.
            builder.Pooling = false;
            connection = new SqliteConnection(builder.ToString());
            // In read-only mode a missing file is not created, and Open throws instead.
            connection.Open();
        }

        // columns declared DATETIME hold DateTime values, NULL stays DBNull
        public DataTable RetrieveTableData(string query)
        {
            using (SqliteCommand command = new SqliteCommand(query, connection))
            using (SqliteDataReader reader = command.ExecuteReader())
            {
                DataTable table = new DataTable();
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    bool datetime = string.Equals(reader.GetDataTypeName(i), "DATETIME", StringComparison.OrdinalIgnoreCase);
                    // Every other column is typed object and keeps whatever value the reader
                    // returns for it.
                    table.Columns.Add(reader.GetName(i), datetime ? typeof(DateTime) : typeof(object));
                }
                while (reader.Read())
                {
                    DataRow row = table.NewRow();
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        if (!reader.IsDBNull(i))
                        {
                            row[i] = table.Columns[i].DataType == typeof(DateTime) ? reader.GetDateTime(i) : reader.GetValue(i);
                        }
                    }
                    table.Rows.Add(row);
                }
                return table;
            }
        }

        public void GetV8RowHeader(string systemGuid, out string header, char separator)
        {
            header = systemGuid + separator;
        }

        public void LogQueryResults(LogQueryResultsConfig config)
        {
            // The query runs before the output file is opened, so a failing query leaves no result
            // file behind.
            logDataTableResults(config, RetrieveTableData(config.Query));
        }

        // one line a row: the prefix, then the row's values joined by '\u0001'
        public void logDataTableResults(LogQueryResultsConfig config, DataTable table)
        {
            using (StreamWriter writer = new StreamWriter(Path.Combine(config.DirectoryPath, config.FilenamePrefix + ".txt")))
            {
                foreach (DataRow row in table.Rows)
                {
                    // Values are formatted with the invariant culture, so numbers do not depend on
                    // the machine's locale. A DBNull cell becomes an empty field between
                    // separators.
                    writer.WriteLine(config.Prefix + string.Join("\u0001", row.ItemArray.Select(v => Convert.ToString(v, CultureInfo.InvariantCulture))));
                }
            }
        }

        public void Dispose()
        {
            connection?.Dispose();
        }
    }
}
