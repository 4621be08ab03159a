using Microsoft.Dynamics.AX.Dataport;
using System;
using System.IO;
using System.Linq;

namespace DP
{
    static class SqlHelper
    {
        // Prints the tables of db that have no file in directory: an import leaves them untouched, so the user
        // checks them by hand. A file stands for the table named as the file without its extension.
        public static void GetDifferentialTableNames(DataportDatabase db, string directory)
        {
            var sourceTables = Directory.GetFiles(directory).Select(Path.GetFileNameWithoutExtension).ToList();
            Console.WriteLine("Target tables not present in the source:");
            foreach (var table in db.Tables.Where(t => !sourceTables.Contains(t, StringComparer.OrdinalIgnoreCase)))
            {
                Console.WriteLine(table);
            }
        }
    }
}
