// Stand-in for the Dataport library, working on PostgreSQL: a named SQL command.
using Npgsql;

namespace Microsoft.Dynamics.AX.Dataport
{
    public class DataportCommand
    {
        public string Name { get; set; }

        public string Text { get; set; }

        // Runs Text on db; errors reach the caller.
        public void ExecuteOn(DataportDatabase db)
        {
            using (var connection = db.Open())
            using (var command = new NpgsqlCommand(Text, connection))
            {
                command.ExecuteNonQuery();
            }
        }
    }
}
