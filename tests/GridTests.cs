/*
 * Loads the imported sample into the phrase grid and the topic grid, hosted in a form. It checks
 * row counts and cell values as text. It also checks that loading keeps the wrapper's connection
 * state: an unconnected wrapper stays unconnected, and a connected one stays connected. The second
 * phase loads a page of phrases starting at a given ID and reads the total entry count.
 */
using System.Linq;
using System.Windows.Forms;
using TELTATRO.CoreKit;
using Xunit;

namespace TELTATRO.IndexingSqlKit.Tests
{
    public class GridTests
    {
        [Fact]
        public void GridsShowTheImportedPhrasesAndTopicsAndKeepTheConnectionState()
        {
            using (DatabaseImporter importer = TestFiles.Import(TestFiles.SampleHelp, TestFiles.TempFolder()))
            using (var form = new Form())
            {
                var phrases = new SearchDatabaseCustomDataGridView();
                var topics = new SearchDatabaseTopicsCustomDataGridView();
                form.Controls.Add(phrases);
                form.Controls.Add(topics);
                var database = new SearchDatabaseWrapper(importer.SdfUrl);
                string install = TestFiles.SampleHelp.ToFolder().AddFolder("Content").AddFile("Install.htm").ToString();

                phrases.LoadDatabase(database);
                topics.LoadDatabase(database);
                // LoadDatabase on a wrapper that was never connected leaves Connection null
                // afterwards.
                Assert.Null(database.Connection);

                Assert.Equal(6, phrases.Rows.Count);
                // Row 2 is the phrase "installing". Its cell values are joined in column order,
                // including the rating 5, the topic's file path and the stem "instal".
                Assert.Equal("installing|5|" + install + "|1|3|instal|2|0|3|", Cells(phrases.Rows[2]));
                Assert.Equal(3, topics.Rows.Count);
                Assert.Equal(install + "|Installing the Viewer|1|", Cells(topics.Rows[1]));

                database.Connect();
                // Loads three rows starting at ID 2, so the grid holds IDs 2, 3 and 4, as the
                // assertion below checks.
                phrases.LoadDatabase(database, 2, 3);
                phrases.LoadNumDatabaseEntries(database);
                Assert.NotNull(database.Connection);

                Assert.Equal(new object[] { 2L, 3L, 4L }, phrases.Rows.Cast<DataGridViewRow>().Select(r => r.Cells["ID"].Value));
                // NumEntries counts all six phrases, not just the three-row page.
                Assert.Equal(6, phrases.NumEntries);
                database.Disconnect();
            }
        }

        /// <summary>
        /// Joins a row's cell values with "|". string.Join writes null values as empty text, so
        /// empty cells show as adjacent separators.
        /// </summary>
        private static string Cells(DataGridViewRow row)
        {
            return string.Join("|", row.Cells.Cast<DataGridViewCell>().Select(c => c.Value));
        }
    }
}
