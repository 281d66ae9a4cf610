/*
 * Tests imports of help systems served over HTTP by FolderServer from a fresh copy of the sample.
 * The first test adds an Alias that points outside the served root. It checks that the database is
 * built, that topic paths are server URLs, and that the data files inside the help folder are
 * copied into the output's Data folder. It also checks that no Outside.xml appears in the output
 * folder. The second test installs a database under web-safe names in the served Data folder and
 * checks that the import uses it unchanged.
 */
using System.IO;
using System.Linq;
using System.Xml;
using TELTATRO.CoreKit;
using TELTATRO.IndexingBaseKit;
using TELTATRO.XmlKit;
using Xunit;

namespace TELTATRO.IndexingSqlKit.Tests
{
    public class RemoteImportTests
    {
        [Fact]
        public void RemoteImportBuildsFromTheIndexAndCopiesTheDataFilesInside()
        {
            IUrl served = CopySample();
            var help = new XmlDocument();
            XmlDocumentWrapper.Load(help, served.AddFile("Help.xml"));
            // The alias path starts with "../", so it reaches above the help system's folder.
            XmlNodeWrapper.SetAttribute(help.DocumentElement, "Alias", "../Outside.xml");
            XmlDocumentWrapper.Save(help, served.AddFile("Help.xml"));
            TestFiles.WriteFile(served, "Outside.xml", "<Alias />");

            IUrl output = TestFiles.TempFolder();
            using (var server = new FolderServer(served))
            using (DatabaseImporter importer = TestFiles.Import(server.Root.AddFile("Help.xml"), output))
            {
                Assert.Equal(6, importer.Database.CountPhrases());
                // Topic paths keep the server's URL, so topic 2 points at Search.htm on the served
                // root.
                Assert.Equal(server.Root.AddFolder("Content").AddFile("Search.htm").ToString(), importer.Database.GetFilePath(2));

                IUrl data = importer.OutputFolder.AddFolder("Data");
                Assert.True(data.AddFile("Glossary.xml").DoesFileExist());
                Assert.True(data.AddFile("Skin.xml").DoesFileExist());
                Assert.True(data.AddFile("Skin.css").DoesFileExist());
                // Nothing named Outside.xml is written to the output base folder for the alias.
                Assert.False(output.AddFile("Outside.xml").DoesFileExist());
            }
        }

        [Fact]
        public void PrebuiltDatabaseUnderWebSafeNamesIsUsedAsItIs()
        {
            IUrl served = CopySample();
            // Passing true installs the database under web-safe names, the form that the import
            // finds in the served Data folder.
            using (SearchDatabaseWrapper prebuilt = SearchDatabaseWrapper.InstallDatabase(served.AddFolder("Data"), "Search", true))
            {
                prebuilt.AddSourceFile(new Url("Content/Welcome.htm"), 0, null);
                prebuilt.AddTopicEntry("prebuilt", new IndexEntry { Phrase = "prebuilt", TopicId = 0 });
            }

            using (var server = new FolderServer(served))
            using (DatabaseImporter importer = TestFiles.Import(server.Root.AddFile("Help.xml"), TestFiles.TempFolder()))
            {
                // The only stem is "prebuilt", so the served database was used as it is instead of
                // being rebuilt from the sample content.
                Assert.Equal(new[] { "prebuilt" }, importer.Database.GetStems());
                Assert.Equal("Done", importer.ExecContext.Status);
            }
        }

        private static IUrl CopySample()
        {
            IUrl folder = TestFiles.TempFolder();
            string source = TestFiles.SampleHelp.ToFolder().ToFileSystemPath();
            // Cutting the source folder's path off each file name keeps the relative part, so the
            // copy repeats the sample's folder tree.
            foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
                FileSystem.Shared.CopyFile(new Url(file), new Url(folder, file.Substring(source.Length)));
            return folder;
        }
    }
}
