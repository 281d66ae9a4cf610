/*
 * Tests the background worker that runs an import, and the importer factory for the Competitor
 * help type. Run attaches a RunWorkerCompleted handler, starts the worker and waits up to thirty
 * seconds for completion. It then returns the event's Error, so a failure inside the worker is
 * returned as a value instead of being thrown. The Competitor test checks that Create throws when
 * the external kit is missing, unless DisableMissingAssemblyExceptions is set, in which case it
 * returns null.
 */
using System;
using System.IO;
using System.Threading;
using TELTATRO.CoreKit;
using TELTATRO.HelpViewerKit;
using Xunit;

namespace TELTATRO.IndexingSqlKit.Tests
{
    public class ImportWorkerTests
    {
        [Fact]
        public void WorkerImportsTheSampleAndNamesWhatItWrote()
        {
            var worker = new ImportSqlSearchDatabaseBackgroundWorker(new ExecContext(), TestFiles.SampleHelp);
            worker.OutputBaseFolder = TestFiles.TempFolder();

            // A null error means the worker finished without an exception.
            Assert.Null(Run(worker));
            Assert.True(worker.Success);
            Assert.Equal("Done", worker.ExecContext.Status);
            // Progress 4 matches the ProgressMax that a direct import reports for the sample.
            Assert.Equal(4, worker.ExecContext.Progress);
            Assert.Equal("Help.xml", worker.OutputUrl.Name);
            Assert.True(worker.OutputUrl.DoesFileExist());
            Assert.Equal("Search.s3db", worker.OutputSdfUrl.Name);
            Assert.True(worker.OutputSdfUrl.DoesFileExist());
            Assert.True(worker.OutputCacheInfoUrl.DoesFileExist());
        }

        [Fact]
        public void MissingSourceReachesTheCompletedEventAsError()
        {
            // The Help.xml here is in a fresh random temp folder that was never written, so the
            // source is missing.
            var worker = new ImportSqlSearchDatabaseBackgroundWorker(new ExecContext(), TestFiles.TempFolder().AddFile("Help.xml"));
            worker.OutputBaseFolder = TestFiles.TempFolder();

            Assert.IsAssignableFrom<IOException>(Run(worker));
        }

        [Fact]
        public void CompetitorImporterNeedsTheExternalKit()
        {
            // The Tag selects which help system type the factory creates an importer for.
            IUrl url = new Url(TestFiles.SampleHelp) { Tag = DatabaseImporter.HelpSystemType.Competitor };

            Exception ex = Assert.Throws<Exception>(() => DatabaseImporter.Create(url));
            Assert.Equal("Failed to load SQL Search Database Importer", ex.Message);

            // With this flag set, Create returns null instead of throwing. The finally restores it
            // so later tests see the throwing behaviour.
            GlobalVariables.DisableMissingAssemblyExceptions = true;
            try
            {
                Assert.Null(DatabaseImporter.Create(url));
            }
            finally
            {
                GlobalVariables.DisableMissingAssemblyExceptions = false;
            }
        }

        private static Exception Run(ImportSqlSearchDatabaseBackgroundWorker worker)
        {
            Exception error = null;
            using (var done = new ManualResetEvent(false))
            {
                // The handler is attached before RunWorkerAsync, so a completion that happens
                // quickly cannot be missed.
                worker.RunWorkerCompleted += (sender, e) =>
                {
                    error = e.Error;
                    done.Set();
                };
                worker.RunWorkerAsync();
                // The bounded wait fails the test after thirty seconds instead of hanging the run.
                Assert.True(done.WaitOne(TimeSpan.FromSeconds(30)));
            }
            return error;
        }
    }
}
