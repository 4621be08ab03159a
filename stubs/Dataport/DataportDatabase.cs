// Stand-in for the Dataport library, working on PostgreSQL: one database, its tables and the items it queues.
using Npgsql;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Microsoft.Dynamics.AX.Dataport
{
    public class DataportDatabase
    {
        const string Extension = ".dat";
        readonly DataportApplication application;

        internal DataportDatabase(DataportApplication application, string name)
        {
            this.application = application;
            Name = name;
        }

        public string Name { get; private set; }

        // The names of the database's base tables.
        public IList<string> Tables
        {
            get
            {
                using (var connection = Open())
                {
                    return DataportApplication.ReadNames(connection, "SELECT tablename FROM pg_tables WHERE schemaname = current_schema() ORDER BY tablename");
                }
            }
        }

        // One export item per table, each writing <directory>/<table>.dat.
        public void AddToExportQueue(DataportAction action, string directory)
        {
            foreach (var table in Tables)
            {
                application.Queue.Items.Add(new DataportQueueItem(this, table, DataportDirection.Export, Path.Combine(directory, table + Extension)));
            }
        }

        // One import item per data file in the directories; the table is the file's name without its extension.
        public void AddToImportQueue(DataportAction action, IEnumerable<string> directories)
        {
            var files = directories.SelectMany(d => Directory.GetFiles(d, "*" + Extension)).OrderBy(Path.GetFileName, StringComparer.Ordinal);
            foreach (var file in files)
            {
                application.Queue.Items.Add(new DataportQueueItem(this, Path.GetFileNameWithoutExtension(file), DataportDirection.Import, file));
            }
        }

        internal NpgsqlConnection Open()
        {
            return application.Open(Name);
        }
    }
}
