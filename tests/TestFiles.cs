/*
 * Shared test helpers. They give the sample help location, a new random temp folder URL, a way to
 * write a text file after creating its folders, and a one-call import. The import creates the
 * importer for a source, sets its output base folder and runs Import. The caller must dispose the
 * returned importer.
 */
using System.IO;
using TELTATRO.CoreKit;

namespace TELTATRO.IndexingSqlKit.Tests
{
    internal static class TestFiles
    {
        /// <summary>
        /// The sample help system, copied beside the test assembly.
        /// </summary>
        public static IUrl SampleHelp => new Url("app:SampleHelp/Help.xml");

        public static IUrl TempFolder()
        {
            // GetRandomFileName gives a new name on each call. The folder itself is not created
            // here.
            return new Url(Path.GetTempPath()).AddFolder(Path.GetRandomFileName());
        }

        public static IUrl WriteFile(IUrl folder, string name, string text)
        {
            IUrl file = folder.AddFile(name);
            // Creates any missing parent folders so that the write below can succeed in a new temp
            // folder.
            Directory.CreateDirectory(Path.GetDirectoryName(file.ToFileSystemPath()));
            File.WriteAllText(file.ToFileSystemPath(), text);
            return file;
        }

        public static DatabaseImporter Import(IUrl source, IUrl outputBaseFolder)
        {
            DatabaseImporter importer = DatabaseImporter.Create(source);
            importer.OutputBaseFolder = outputBaseFolder;
            importer.Import();
            return importer;
        }
    }
}
