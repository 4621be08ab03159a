/*
 * Tests the command-line program from outside. Most tests start it as a child process and answer
 * its prompts through standard input. They then check the exit code, the printed text, the files
 * written and the rows left in PostgreSQL. Fresh rebuilds a named database before a test, Scalar
 * reads values back, and LoggedTables reads the DPLog.xml the program leaves in its working
 * directory. The cancellation test holds a table lock on its own connection to keep one import
 * item busy while Ctrl+C is sent.
 */
using Npgsql;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using Xunit;

namespace DP.Tests
{
    // Runs the built Dataport.exe with mono, as a user does, against the PostgreSQL stand-in that stubs/postgres.sh
    // starts; PGUSER and PGPASSWORD name its login. Each test makes its own databases from stubs/axdb.sql.
    public class DataportTests
    {
        const string Usage = "Dataport.exe [IMPORT | EXPORT] [[directory] [[database] [[server]]]]";
        const string EcpValue = "SELECT VALUE FROM RSP WHERE REPORTNAME = $1 AND USERID = $2";
        const string Customers = "SELECT string_agg(ACCOUNTNUM || NAME, ',' ORDER BY ACCOUNTNUM) FROM CUSTTABLE";
        /// <summary>
        /// Four folders up from the test binaries; Exe, License.txt and the stubs paths are all
        /// resolved against it.
        /// </summary>
        static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
        static readonly string Exe = Path.Combine(Root, "src/bin/Debug/net48/Dataport.exe");
        /// <summary>
        /// A new empty temp folder for every test instance. It is the child's working directory, so
        /// the child's DPLog.xml and relative paths land here; it is not deleted afterwards.
        /// </summary>
        readonly string work = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

        Process Start(string file, string arguments)
        {
            var info = new ProcessStartInfo(file, arguments)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                WorkingDirectory = work,
            };
            return Process.Start(info);
        }

        (int Code, string Output) Run(string input, params string[] args)
        {
            // Only Exe is quoted; the other arguments are joined with spaces, so one that contains
            // a space would split.
            using (var process = Start("mono", "\"" + Exe + "\" " + string.Join(" ", args)))
            {
                process.StandardInput.Write(input);
                process.StandardInput.Close();
                // Output is read to its end before waiting, so a child that fills the pipe cannot
                // block both processes.
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output);
            }
        }

        static NpgsqlConnection Open(string database)
        {
            var connection = new NpgsqlConnection("Host=localhost;Database=" + database);
            connection.Open();
            return connection;
        }

        static object Scalar(string database, string sql, params object[] values)
        {
            using (var connection = Open(database))
            using (var command = new NpgsqlCommand(sql, connection))
            {
                foreach (var value in values)
                {
                    // Unnamed parameters bind as $1, $2 in order: Scalar(db, EcpValue,
                    // "EcpPresentation", "dp") gives REPORTNAME = 'EcpPresentation' and USERID =
                    // 'dp'.
                    command.Parameters.Add(new NpgsqlParameter { Value = value });
                }
                return command.ExecuteScalar();
            }
        }

        static string Fresh(string database)
        {
            // These run on the postgres database, since a database cannot be dropped over a
            // connection to itself; FORCE ends other sessions on it.
            Scalar("postgres", "DROP DATABASE IF EXISTS " + database + " WITH (FORCE)");
            Scalar("postgres", "CREATE DATABASE " + database);
            Scalar(database, File.ReadAllText(Path.Combine(Root, "stubs/axdb.sql")));
            return database;
        }

        string[] LoggedTables()
        {
            return XDocument.Load(Path.Combine(work, "DPLog.xml")).Descendants("Table").Select(t => t.Value).ToArray();
        }

        [Fact]
        public void HelpPrintsUsage()
        {
            var (code, output) = Run("", "/?");
            Assert.Equal(0, code);
            Assert.Equal(Usage, output.Trim());
        }

        [Fact]
        public void ArgumentErrorsPrintErrorAndUsage()
        {
            var (code, output) = Run("", "EXPORT", "a", "b", "c", "d");
            Assert.Equal(1, code);
            Assert.Contains("Too many arguments; expected 4, got 5.", output);
            Assert.Contains(Usage, output);

            (code, output) = Run("", "MOVE");
            Assert.Equal(1, code);
            Assert.Contains("The argument 'MOVE' is not valid for this command.", output);
            Assert.Contains(Usage, output);
        }

        [Fact]
        public void ExportWritesEveryTableWithEcpPresentationCleared()
        {
            var db = Fresh("dp_export");
            var folder = Path.Combine(work, "data");
            // The name is in mixed case on purpose: the next assertion expects the program to
            // report the database as the server spells it.
            var (code, output) = Run("", "EXPORT", folder, "DP_Export", "localhost");
            Assert.Equal(0, code);
            Assert.Contains("Database: dp_export", output);
            Assert.Equal(new[] { "custtable.dat", "inventtable.dat", "rsp.dat" }, Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(f => f));
            Assert.Equal(3, File.ReadAllLines(Path.Combine(folder, "custtable.dat")).Length);
            var settings = File.ReadAllLines(Path.Combine(folder, "rsp.dat"));
            // \N is NULL in COPY text, so the file holds the row as it was before the post-import
            // patch. The query below shows the database set to the empty string afterwards.
            Assert.Contains("EcpPresentation\tdp\t\\N", settings);
            Assert.Contains("EcpPresentation\tadmin\tlayout of admin", settings);
            Assert.Equal("", Scalar(db, EcpValue, "EcpPresentation", "dp"));
            Assert.Equal(new[] { "custtable", "inventtable", "rsp" }, LoggedTables());
        }

        [Fact]
        public void UnknownDatabaseSuggestsTheServersDatabases()
        {
            var db = Fresh("dp_unknown");
            // The fresh database makes sure the server has at least one name to suggest.
            var (code, output) = Run("", "EXPORT", work, "dp_nosuch", "localhost");
            Assert.Equal(1, code);
            Assert.Contains("Cannot access database 'dp_nosuch'.", output);
            Assert.Contains("Did you mean one of these?", output);
            Assert.Contains(db, output.Split('\n').Select(l => l.Trim()));
        }

        [Fact]
        public void ImportReplacesRowsAndListsTablesWithoutFile()
        {
            var source = Fresh("dp_import_source");
            var folder = Path.Combine(work, "data");
            Run("", "EXPORT", folder, source, "localhost");
            // Without inventtable.dat, the target's inventtable has no file and must be listed.
            // nosuchtable.dat names a table the target lacks, so its import item fails.
            File.Delete(Path.Combine(folder, "inventtable.dat"));
            File.WriteAllText(Path.Combine(folder, "nosuchtable.dat"), "x\n");
            var target = Fresh("dp_import_target");
            // Changed names make the equality below prove that the rows were replaced rather than
            // left alone.
            Scalar(target, "UPDATE CUSTTABLE SET NAME = reverse(NAME)");

            var (code, output) = Run("y", "IMPORT", folder, target, "localhost");
            Assert.Equal(1, code);
            Assert.Equal(Scalar(source, Customers), Scalar(target, Customers));
            Assert.Equal("", Scalar(target, EcpValue, "EcpPresentation", "dp"));
            // Only the listing after the heading is searched; a missing heading makes IndexOf
            // return -1 and Substring throw.
            var missing = output.Substring(output.IndexOf("Target tables not present in the source:"));
            Assert.Contains("inventtable", missing);
            Assert.DoesNotContain("custtable", missing);
            Assert.DoesNotContain("rsp", missing);
        }

        [Fact]
        public void ImportDeclinedChangesNothing()
        {
            var target = Fresh("dp_declined");
            var before = Scalar(target, Customers);
            File.WriteAllText(Path.Combine(work, "custtable.dat"), "C-009\tNew\n");
            var (code, _) = Run("n", "IMPORT", work, target, "localhost");
            Assert.Equal(0, code);
            Assert.Equal(before, Scalar(target, Customers));
        }

        [Fact]
        public void LicenceTermsWindowShowsLicenseText()
        {
            // Runs in-process: the form reads License.txt from the test's own base directory, and
            // that text is compared with src/License.txt.
            using (var form = new SLTForm())
            {
                string shown = null;
                // Shown fires once the dialog is visible. Clicking the OK button there closes the
                // dialog, so ShowDialog returns without anyone at the screen.
                form.Shown += (sender, e) =>
                {
                    shown = form.Controls.OfType<TextBox>().Single().Text;
                    form.AcceptButton.PerformClick();
                };
                Assert.Equal(DialogResult.OK, form.ShowDialog());
                Assert.Equal(File.ReadAllText(Path.Combine(Root, "src/License.txt")), shown);
            }
        }

        [Fact]
        public void CtrlCStopsAfterItemInFlightAndSkipsPostImport()
        {
            var target = Fresh("dp_cancel");
            var folder = Path.Combine(work, "data");
            Run("", "EXPORT", folder, target, "localhost");
            var output = new StringBuilder();
            // Polls under the lock because OutputDataReceived appends from another thread; after
            // 60 seconds it fails with the awaited text as its message.
            Action<string> waitFor = text => Assert.True(SpinWait.SpinUntil(() => { lock (output) return output.ToString().Contains(text); }, 60000), text);
            Process process;
            using (var locker = Open(target))
            using (var transaction = locker.BeginTransaction())
            {
                // This lock, held until the commit below, makes the inventtable import wait. In
                // name order custtable finishes first, and inventtable and rsp are still queued,
                // hence 2 remaining items.
                new NpgsqlCommand("LOCK TABLE INVENTTABLE", locker, transaction).ExecuteNonQuery();
                // script gives the program a terminal, so that Ctrl+C reaches it as Ctrl+C; exec leaves no shell
                // between them that SIGINT would kill (dash, script's shell when SHELL is unset).
                process = Start("script", "-qec \"stty cols 80 rows 24; exec mono '" + Exe + "' IMPORT " + folder + " " + target + " localhost\" /dev/null");
                process.OutputDataReceived += (sender, e) => { lock (output) output.AppendLine(e.Data); };
                process.BeginOutputReadLine();
                waitFor("any key to abort");
                process.StandardInput.Write("y\n");
                process.StandardInput.Flush();
                waitFor("Status: 2 remaining items");
                process.StandardInput.Write("\x03");
                process.StandardInput.Flush();
                waitFor("Cancelled");
                // Releasing the lock only after Cancelled is printed lets the in-flight
                // inventtable item finish, so the log shows it and custtable but not rsp.
                transaction.Commit();
            }
            Assert.True(process.WaitForExit(60000));
            Assert.Equal(0, process.ExitCode);
            Assert.DoesNotContain("Executing post-import command", output.ToString());
            Assert.Equal(new[] { "custtable", "inventtable" }, LoggedTables());
        }
    }
}
