// Stand-in for the Dataport library, working on PostgreSQL: the server's databases, the queue and the
// post-import commands. Npgsql takes the user and password from PGUSER and PGPASSWORD.
using Npgsql;
using System.Collections.Generic;

namespace Microsoft.Dynamics.AX.Dataport
{
    public class DataportApplication
    {
        readonly string server;

        public DataportApplication(string server)
        {
            this.server = server;
            Queue = new DataportQueue();
            PostImportCommands = new List<DataportCommand>
            {
                new DataportCommand
                {
                    Name = "EcpPresentationPatch",
                    Text = "UPDATE RSP SET VALUE = '' WHERE REPORTNAME = 'EcpPresentation' AND VALUE IS NULL",
                },
            };
        }

        public DataportQueue Queue { get; private set; }

        public IList<DataportCommand> PostImportCommands { get; private set; }

        // The server's databases; templates and the maintenance database, which this query runs on, are left out.
        public IList<DataportDatabase> Databases
        {
            get
            {
                var databases = new List<DataportDatabase>();
                using (var connection = Open("postgres"))
                {
                    foreach (var name in ReadNames(connection, "SELECT datname FROM pg_database WHERE NOT datistemplate AND datname <> current_database() ORDER BY datname"))
                    {
                        databases.Add(new DataportDatabase(this, name));
                    }
                }
                return databases;
            }
        }

        internal NpgsqlConnection Open(string database)
        {
            var connection = new NpgsqlConnection(new NpgsqlConnectionStringBuilder { Host = server, Database = database }.ConnectionString);
            connection.Open();
            return connection;
        }

        internal static List<string> ReadNames(NpgsqlConnection connection, string query)
        {
            var names = new List<string>();
            using (var command = new NpgsqlCommand(query, connection))
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    names.Add(reader.GetString(0));
                }
            }
            return names;
        }
    }
}
