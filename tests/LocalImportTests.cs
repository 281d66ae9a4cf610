/*
 * Tests local imports of help systems. A full build of the sample goes into a cleared output
 * folder, and the test checks the progress, the cache info attributes, the topics, stems and one
 * index entry. A second import of the unchanged sample into the same output reuses the earlier
 * database. A help file with no search database still produces a database file, with no topics and
 * no phrases.
 */
using System.Data;
using System.Linq;
using System.Xml;
using TELTATRO.CoreKit;
using TELTATRO.IndexingBaseKit;
using TELTATRO.XmlKit;
using Xunit;

namespace TELTATRO.IndexingSqlKit.Tests
{
    public class LocalImportTests
    {
        [Fact]
        public void ImportBuildsTheSampleIntoAClearedCacheFolder()
        {
            using (DatabaseImporter importer = DatabaseImporter.Create(TestFiles.SampleHelp))
            {
                importer.OutputBaseFolder = TestFiles.TempFolder();
                // ClearOld makes Import empty the output folder first. Init is called before
                // Import so that OutputFolder is known and a stray file can be planted there.
                importer.ClearOld = true;
                importer.Init();
                IUrl stray = TestFiles.WriteFile(importer.OutputFolder, "stray.txt", "old");

                importer.Import();

                // The stray file is gone, which shows the old contents were cleared.
                Assert.False(stray.DoesFileExist());
                Assert.Equal("Done", importer.ExecContext.Status);
                // Progress reaching ProgressMax, 4 of 4, shows that every import step ran.
                Assert.Equal(4, importer.ExecContext.Progress);
                Assert.Equal(4, importer.ExecContext.ProgressMax);
                Assert.True(importer.OutputUrl.DoesFileExist());
                // The database is placed under Data/Search.mcsdbf/Search.s3db inside the output
                // folder.
                Assert.Equal(importer.OutputFolder.AddFolder("Data").AddFolder("Search.mcsdbf").AddFile("Search.s3db"), importer.SdfUrl);

                var info = new XmlDocument();
                XmlDocumentWrapper.Load(info, importer.CacheInfoUrl);
                // The cache info records the help system's build time.
                Assert.Equal("2026-12-01T10:00:00.0000000", info.DocumentElement.GetAttribute("HelpSystemBuildTime"));
                Assert.Equal("Search.mcsdb", info.DocumentElement.GetAttribute("SearchDatabaseInfo"));

                SearchDatabaseWrapper db = importer.Database;
                DataTable topics = db.LookupTopics();
                Assert.Equal(new object[] { "Welcome", "Installing the Viewer", "Searching Help" }, topics.Rows.Cast<DataRow>().Select(r => r["Title"]));
                Assert.Equal(TestFiles.SampleHelp.ToFolder().AddFolder("Content").AddFile("Install.htm").ToString(), db.GetFilePath(1));
                // Stems are stored in reduced form, for example "installing" under "instal".
                Assert.Equal(new[] { "welcom", "instal", "search", "help" }, db.GetStems());

                IndexEntry installing = db.LookupStem("instal").Single(e => e.Phrase == "installing");
                // The phrase "installing" is in topic 1 at word 0, spans positions 0 to 10 and has
                // rating 5.
                Assert.Equal((1, 0, 0, 10, 5), (installing.TopicId, installing.WordIndex, installing.StartPosition, installing.EndPosition, installing.Rating));
                Assert.Equal(6, db.CountPhrases());
            }
        }

        [Fact]
        public void SecondImportOfTheUnchangedHelpSystemReusesTheCache()
        {
            IUrl output = TestFiles.TempFolder();
            using (DatabaseImporter first = TestFiles.Import(TestFiles.SampleHelp, output))
                first.Database.AcquireStemID("marker");

            using (DatabaseImporter second = TestFiles.Import(TestFiles.SampleHelp, output))
                Assert.Contains("marker", second.Database.GetStems());
        }

        [Fact]
        public void HelpSystemWithoutSearchDatabaseLeavesTheEmptyTemplate()
        {
            // This help file has only a BuildTime attribute and no search database.
            IUrl help = TestFiles.WriteFile(TestFiles.TempFolder(), "Help.xml", "<HelpSystem BuildTime=\"2026-12-01T10:00:00\" />");

            using (DatabaseImporter importer = TestFiles.Import(help, TestFiles.TempFolder()))
            {
                Assert.Equal(0, importer.Database.LookupTopics().Rows.Count);
                Assert.Equal(0, importer.Database.CountPhrases());
                // A database file is still written, even though it has no topics and no phrases.
                Assert.True(importer.SdfUrl.DoesFileExist());
            }
        }
    }
}
