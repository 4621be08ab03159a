/*
 * Console entry point that exports or imports data between a directory and a named database,
 * taking up to four positional arguments: direction, directory, database and server. An import
 * first needs the user to confirm. Execute then finds the database, queues the work, and pumps a
 * dispatcher loop until the queue drains or Ctrl+C stops it. After the loop it runs the follow-up
 * commands, saves the queue history to a log file and returns the error count as the exit code.
 * The queue, dispatcher, shutdown event and cancelled flag are static so that the event handlers
 * can reach them.
 */
using Microsoft.Dynamics.AX.Dataport;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Security.Policy;
using System.Threading;
using System.Windows.Threading;

namespace DP
{
    class Program
    {
        static StringComparison _ignoreCase = StringComparison.OrdinalIgnoreCase;
        /// <summary>
        /// Exit code for argument errors and for an unknown database; a successful run instead
        /// returns the number of failed queue items.
        /// </summary>
        static int CommandLineError = 1;
        /// <summary>
        /// Cleared for good the first time the console cannot be cleared, so later status lines are
        /// appended instead of redrawn.
        /// </summary>
        static bool _updateConsole = true;

        const string IMPORT = "IMPORT";
        const string EXPORT = "EXPORT";
        const string OVERWRITE = "OVERWRITE";
        const string APPEND = "APPEND";
        const string LogFile = "DPLog.xml";
        static DataportQueue queue;
        static Dispatcher dispatcher;
        static ManualResetEvent dispatcherShutdownEvent;
        static bool cancelled;

        static int Main(string[] args)
        {
            string currentDirectory = Environment.CurrentDirectory;

            // The help check comes before the argument-count check, so a lone help switch always
            // prints usage and exits with 0.
            if (args.Length == 1)
            {
                if (args[0].StartsWith("/?", _ignoreCase) || args[0].StartsWith("-?", _ignoreCase) || args[0].StartsWith("-h", _ignoreCase))
                {
                    WriteUsage();
                    return 0;
                }
            }
            if (args.Length > 4)
            {
                Console.WriteLine(Resource.TooManyArguments_Count, args.Length);
                Console.WriteLine();
                WriteUsage();
                return CommandLineError;
            }
            // The direction is checked here, so the ternary below only has to choose Import or
            // Export; with no arguments at all the direction defaults to Export.
            if (args.Length > 0)
            {
                var arg0 = args[0].Trim();
                if (!arg0.Equals(IMPORT, _ignoreCase) && !arg0.Equals(EXPORT, _ignoreCase))
                {
                    Console.WriteLine(Resource.InvalidDirection_Argument, arg0);
                    Console.WriteLine();
                    WriteUsage();
                    return CommandLineError;
                }
            }
            DataportDirection direction = args.Length > 0
                ? args[0].Trim().Equals(IMPORT, _ignoreCase) ? DataportDirection.Import : DataportDirection.Export
                : DataportDirection.Export;
            // Every missing trailing argument takes a default, so "export" alone uses the current
            // directory, the AXDB database and the local machine as server.
            string directory = args.Length > 1 ? args[1].Trim() : currentDirectory;
            string database = args.Length > 2 ? args[2].Trim() : "AXDB";
            string server = args.Length > 3 ? args[3].Trim() : Environment.MachineName;
            DataportAction action = DataportAction.Unspecified;

            if(direction == DataportDirection.Import)
            {
                ConsoleColor oldColor = Console.ForegroundColor;
                Console.ForegroundColor=ConsoleColor.Red;
                Console.WriteLine("1. Import to Production is not Supported with this tool.");
                Console.WriteLine("2. The import action truncates data in the table before importing.");
                Console.WriteLine("3. Target Tables that are not present in the source, are not touched by the import.Please remember to look at these tables and clean data if necessary. The list of these tables  will be generated at the end of the Import");

                Console.ForegroundColor = oldColor;

                Console.WriteLine(" Please choose an action: \r\n 1. enter y/Y if you understand and agree to continue with Import.\r\n 2. enter l/L to abort and open license terms.\r\n 3.enter any key to abort");
                // Console.Read returns only the first character typed, so "yes" also counts as
                // consent.
                char selection = (char)Console.Read();
                if(selection == 'y' || selection == 'Y')
                {
                    return Execute(currentDirectory, direction, directory, database, server, action);
                }
                else if(selection == 'L' || selection == 'l')
                {
                    // After the license dialog closes, control falls through to the final return
                    // 0, so the import does not run.
                    SLTForm objSLT = new SLTForm();
                    objSLT.ShowDialog();
                }
                else
                {
                    return 0;
                }
            }
            else
            {
                return Execute(currentDirectory, direction, directory, database, server, action);
            }
            return 0;
           
        }

        static void WriteUsage()
        {
            Console.WriteLine(Resource.Usage);
        }

        /// <summary>
        /// Returns 1 when the database is missing; otherwise returns how many history items ended
        /// in Error, which is 0 on full success.
        /// </summary>
        static int Execute(string currentDirectory, DataportDirection direction, string directory, string database, string server, DataportAction action = DataportAction.Unspecified)
        {
            var application = new DataportApplication(server);
            DataportDatabase db = application.Databases.FirstOrDefault(x => string.Compare(x.Name, database, StringComparison.OrdinalIgnoreCase) == 0);
            if (db == null)
            {
                Console.WriteLine(Resource.CannotAccessDatabase_DB, database);
                var dblist = application.Databases;
                // Take(2) stops enumerating after two items, which is enough to tell none, exactly
                // one or several apart. For example, 5 databases gives 2, and the full list is
                // printed.
                int dbListCount = dblist.Take(2).Count();

                if (dbListCount > 1)
                {
                    Console.WriteLine(Resource.DidYouMeanOneOfThese);
                    foreach (DataportDatabase item in dblist)
                    {
                        Console.WriteLine(item.Name);
                    }
                }
                else if (dbListCount == 1)
                {
                    Console.WriteLine(Resource.DidYouMean_Name, dblist.First().Name);
                }
                else
                {
                    Console.WriteLine(Resource.NoDatabasesFound);
                }
                return CommandLineError;
            }
            Console.WriteLine(Resource.Direction_Value, direction);
            Console.WriteLine(Resource.Database_Name, db.Name);
            if (action != DataportAction.Unspecified)
            {
                Console.WriteLine(Resource.Action_Value, action);
            }
            // Kept in a static field because Items_CollectionChanged reads it from the dispatcher
            // loop.
            queue = application.Queue;
            if (direction == DataportDirection.Export)
            {
                ExecutePreExportCommands(db);
                // Export runs the pre-export commands before queueing. Import passes the single
                // directory as a one-element array.
                db.AddToExportQueue(action, directory);
            }
            else
            {
                db.AddToImportQueue(action, new[] { directory });
            }
            // With an empty queue no dispatcher is started, because no collection change would
            // ever arrive to shut it down; control goes straight to the post steps and the log.
            if (queue.Items.Count > 0)
            {
                // The handler is attached before processing is enabled so that no change to the
                // queue is missed.
                queue.Items.CollectionChanged += new NotifyCollectionChangedEventHandler(Items_CollectionChanged);
                queue.ProcessingEnabled = true;
                dispatcher = Dispatcher.CurrentDispatcher;
                dispatcherShutdownEvent = new ManualResetEvent(false);
                // The cancel handler waits on this event, so it blocks until the dispatcher has
                // fully shut down.
                dispatcher.ShutdownFinished += (sender, e) => dispatcherShutdownEvent.Set();

                Console.CancelKeyPress += new ConsoleCancelEventHandler(Console_CancelKeyPress);
                // Blocks this thread until InvokeShutdown is called, either by
                // Items_CollectionChanged when the queue empties or by the Ctrl+C handler.
                Dispatcher.Run();
            }
            // Export post commands run even after a cancel; import post commands are skipped when
            // the run was cancelled.
            if (direction == DataportDirection.Export)
            {
                ExecutePostExportCommands(application, db);
            }
            else if (!cancelled)
            {
                ExecutePostImportCommands(application, db);
            }
            
            // The log is written to the working directory at start-up, not to the data directory.
            string path = Path.Combine(currentDirectory, LogFile);
            DataportQueue.SaveItems(queue.History, path);
           
            if(direction == DataportDirection.Import)
            {
                SqlHelper.GetDifferentialTableNames(db, directory);
                
            }
            Console.WriteLine(Resource.LogFile_Path, path);
            return queue.History.Count(i => i.Status == DataportQueueItemStatus.Error);
           
            
        }

        /// <summary>
        /// Runs each pre-export command on the database. A failing command is printed and skipped,
        /// so the export still goes ahead.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "If database is read-only we still want to be able to export, but without using advanced features")]
        static void ExecutePreExportCommands(DataportDatabase db)
        {
            var preCommands = new[]
            {
                new DataportCommand
                {
                    Name = "EcpPresentationPreImport",
                    Text = Resource.EcpPresentationPreImport,
                }
            };
            foreach (var command in preCommands)
            {
                Console.WriteLine(Resource.ExecutingPreExportCommand_Name, command.Name);
                try
                {
                    command.ExecuteOn(db);
                }
                catch (Exception exception)
                {
                    Console.WriteLine(exception.ToString());
                }
            }
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "If database is read-only we still want to be able to export, but without using advanced features")]
        static void ExecutePostExportCommands(DataportApplication application, DataportDatabase db)
        {
            // Out of the application's post-import commands, only the one named
            // EcpPresentationPatch is run after an export, compared without regard to case.
            var postCommands = application.PostImportCommands.Where(c => c.Name.Equals("EcpPresentationPatch", StringComparison.OrdinalIgnoreCase));
            foreach (var command in postCommands)
            {
                Console.WriteLine(Resource.ExecutingPostExportCommand_Name, command.Name);
                try
                {
                    command.ExecuteOn(db);
                }
                catch (Exception exception)
                {
                    Console.WriteLine(exception.ToString());
                }
            }
        }

        /// <summary>
        /// Runs every post-import command in order. Each exception is printed and the loop moves on
        /// to the next command.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Deliberately catching and logging exceptions in the post-import commands")]
        static void ExecutePostImportCommands(DataportApplication application, DataportDatabase db)
        {
            foreach (var command in application.PostImportCommands)
            {
                Console.WriteLine(Resource.ExecutingPostImportCommand_Name, command.Name);
                try
                {
                    command.ExecuteOn(db);
                }
                catch (Exception exception)
                {
                    Console.WriteLine(exception.ToString());
                }
            }
        }

        /// <summary>
        /// Ctrl+C handler: it marks the run as cancelled, stops the dispatcher and waits until
        /// shutdown is complete. Setting e.Cancel keeps the process alive, so Execute resumes after
        /// Dispatcher.Run and still writes the log.
        /// </summary>
        static void Console_CancelKeyPress(object sender, ConsoleCancelEventArgs e)
        {
            Console.WriteLine(Resource.Cancelled);
            cancelled = true;
            dispatcher.InvokeShutdown();
            dispatcherShutdownEvent.WaitOne();
            e.Cancel = true;
        }


        /// <summary>
        /// Raised on each change to the pending queue. It redraws the remaining and error counts
        /// and ends the dispatcher loop once no items are left.
        /// </summary>
        static void Items_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (_updateConsole)
            {
                try
                {
                    // Clearing and homing the cursor redraws the status line in place rather than
                    // adding a new line for each change.
                    Console.Clear();
                    Console.SetCursorPosition(0, 0);
                }
                catch (IOException)
                {
                    // Cursor position is invalid if you have scrolled down
                    _updateConsole = false;
                }
            }
            Console.WriteLine(
                Resource.Status_Remaining_Errors,
                queue.Items.Count,
                queue.History.Count(i => i.Status == DataportQueueItemStatus.Error));

            // An empty Items collection means all work has moved to History, so Dispatcher.Run in
            // Execute can return.
            if (!queue.Items.Any())
            {
                dispatcher.InvokeShutdown();
            }
        }
    }
}
