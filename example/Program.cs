/*
 * Imports the help system named by the first argument on a background worker, then shows the
 * written database in two grids, one above the other. Both arguments are resolved against the
 * current folder; the output folder falls back to the importer's cache folder. Showing the form
 * starts the import. The completion handler prints the result urls and, on success, fills both
 * grids from the database. An error or a failed import closes the form, and exit code 1 is
 * returned once Application.Run ends.
 */
using System;
using System.Windows.Forms;
using TELTATRO.CoreKit;
using TELTATRO.HelpViewerKit;
using TELTATRO.IndexingSqlKit;

namespace Example
{
    /// <summary>
    /// Imports a help system on the background worker, as a viewer does, prints what it wrote, and
    /// shows the database's phrases and topics.
    /// Usage: Example &lt;help system file or http url&gt; [output base folder]
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            IUrl here = new Url(Environment.CurrentDirectory);
            // With no arguments, args[0] throws IndexOutOfRangeException before any window exists;
            // an absolute argument stays as given, a relative one is joined onto the current
            // folder.
            var worker = new ImportSqlSearchDatabaseBackgroundWorker(new ExecContext(), new Url(here, args[0]));
            worker.OutputBaseFolder = args.Length > 1 ? new Url(here, args[1]) : DatabaseImporter.CacheFolder;

            var phrases = new SearchDatabaseCustomDataGridView();
            var topics = new SearchDatabaseTopicsCustomDataGridView();
            var split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal };
            split.Panel1.Controls.Add(phrases);
            split.Panel2.Controls.Add(topics);
            var form = new Form { Text = args[0], Width = 1000, Height = 600 };
            form.Controls.Add(split);

            int exitCode = 0;
            // Because RunWorkerAsync is called from inside the message loop, BackgroundWorker
            // raises this handler back on the UI thread, so it may touch the form and the grids
            // directly.
            worker.RunWorkerCompleted += (sender, e) =>
            {
                if (e.Error != null)
                {
                    Console.Error.WriteLine(e.Error.Message);
                    exitCode = 1;
                    form.Close();
                    return;
                }

                Console.WriteLine("Success: " + worker.Success);
                Console.WriteLine("Output: " + worker.OutputUrl);
                Console.WriteLine("Database: " + worker.OutputSdfUrl);
                Console.WriteLine("Cache info: " + worker.OutputCacheInfoUrl);
                if (!worker.Success)
                {
                    exitCode = 1;
                    form.Close();
                    return;
                }

                // Both grids share one wrapper over the database the worker wrote.
                var database = new SearchDatabaseWrapper(worker.OutputSdfUrl);
                phrases.LoadDatabase(database);
                topics.LoadDatabase(database);
                form.Text += " - " + worker.ExecContext.Status;
            };
            // Starting in Load instead of before Application.Run means a UI synchronization
            // context already exists for the completion handler to return to.
            form.Load += (sender, e) => worker.RunWorkerAsync();

            Application.Run(form);
            // Read only after the form has closed, so it holds whatever the completion handler
            // set.
            return exitCode;
        }
    }
}
