// Stand-in for the Dataport library, working on PostgreSQL: one table's export to a file or import from one.
using Npgsql;
using System;
using System.IO;

namespace Microsoft.Dynamics.AX.Dataport
{
    public enum DataportAction
    {
        Unspecified,
    }

    public enum DataportDirection
    {
        Import,
        Export,
    }

    public enum DataportQueueItemStatus
    {
        Waiting,
        Completed,
        Error,
    }

    public class DataportQueueItem
    {
        readonly DataportDatabase database;

        internal DataportQueueItem(DataportDatabase database, string tableName, DataportDirection direction, string fileName)
        {
            this.database = database;
            TableName = tableName;
            Direction = direction;
            FileName = fileName;
        }

        public string TableName { get; private set; }

        public DataportDirection Direction { get; private set; }

        public string FileName { get; private set; }

        public DataportQueueItemStatus Status { get; private set; }

        public string ErrorMessage { get; private set; }

        // An export copies the table's rows into the file; an import empties the table and loads the file, in one
        // transaction. A failure marks the item Error with the server's message.
        internal void Process()
        {
            var table = new NpgsqlCommandBuilder().QuoteIdentifier(TableName);
            try
            {
                using (var connection = database.Open())
                {
                    if (Direction == DataportDirection.Export)
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FileName)));
                        using (var reader = connection.BeginTextExport("COPY " + table + " TO STDOUT"))
                        {
                            File.WriteAllText(FileName, reader.ReadToEnd());
                        }
                    }
                    else
                    {
                        using (var transaction = connection.BeginTransaction())
                        {
                            using (var truncate = new NpgsqlCommand("TRUNCATE " + table, connection, transaction))
                            {
                                truncate.ExecuteNonQuery();
                            }
                            using (var writer = connection.BeginTextImport("COPY " + table + " FROM STDIN"))
                            {
                                writer.Write(File.ReadAllText(FileName));
                            }
                            transaction.Commit();
                        }
                    }
                }
                Status = DataportQueueItemStatus.Completed;
            }
            catch (Exception exception)
            {
                Status = DataportQueueItemStatus.Error;
                ErrorMessage = exception.Message;
            }
        }
    }
}
