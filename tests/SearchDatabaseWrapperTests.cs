/*
 * Unit tests of SearchDatabaseWrapper on new databases installed into random temp folders. They
 * cover adding and looking up entries, the entry cache that combines repeated hits, and stem,
 * pattern and phrase lookups. They also cover merging into another database, admin settings and
 * the licence stamp. Populated builds the shared fixture of two topics and three phrase rows. The
 * assembly attribute turns off parallel test runs across the whole assembly.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using TELTATRO.CoreKit;
using TELTATRO.IndexingBaseKit;
using TELTATRO.IndexingKit;
using TELTATRO.XmlKit;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TELTATRO.IndexingSqlKit.Tests
{
    public class SearchDatabaseWrapperTests
    {
        [Fact]
        public void InstalledDatabaseFindsAnAddedEntry()
        {
            using (SearchDatabaseWrapper db = SearchDatabaseWrapper.InstallDatabase(TestFiles.TempFolder(), "Search", false))
            {
                // An empty database reports LastTopicID -1, and the first AddSourceFile returns
                // topic 0.
                Assert.Equal(-1, db.LastTopicID);
                int topic = db.AddSourceFile(new Url("Content/Welcome.htm") { Title = "Welcome" }, 0, null);
                db.AddTopicEntry("instal", new IndexEntry { Phrase = "installing", TopicId = topic, WordIndex = 4, Rating = 3 });

                IndexEntry found = Assert.Single(db.LookupStem("instal"));
                Assert.Equal("installing", found.Phrase);
                Assert.Equal(0, found.TopicId);
                Assert.Equal(4, found.WordIndex);
                Assert.Equal(3, found.Rating);
            }
        }

        [Fact]
        public void PopulateAddsRowsAndTheEntryCacheCombinesRepeatedHits()
        {
            using (SearchDatabaseWrapper db = Populated(true))
            {
                // With web-safe names, ".gif" is appended to the database file name.
                Assert.Equal("Search.s3db.gif", db.SourceUrl.Name);
                Assert.Equal(3, db.CountPhrases());
                IndexEntry setup = Assert.Single(db.LookupStem("setup"));
                // The "install" entry was added under two stems, so the "setup" lookup finds its
                // own row with the same topic, word index and rating.
                Assert.Equal(("install", 0, 3, 2), (setup.Phrase, setup.TopicId, setup.WordIndex, setup.Rating));

                db.SetTitle(1, "Installing");
                Assert.Equal("Installing", db.GetUrl(1).Title);

                // With UseEntryCache on and the processor initialized, AddTopicEntries keeps
                // entries in memory. The phrase count stays at 3 until StoreEntryCache writes
                // them.
                db.UseEntryCache = true;
                db.InitializeProcessor();
                db.AddTopicEntries(new List<string> { "cache" }, Entry("cached", 0, 7, 2));
                db.AddTopicEntries(new List<string> { "cache" }, Entry("cached", 0, 7, 3));
                Assert.Equal(3, db.CountPhrases());
                db.StoreEntryCache();

                // The two hits share phrase, topic and word index, so they are stored as one row.
                // Its rating is CombineRelevancy(3, 2).
                Assert.Equal(FileIndexer.CombineRelevancy(3, 2), Assert.Single(db.LookupStem("cache")).Rating);
            }
        }

        [Fact]
        public void LookupsFindTopicsStemsAndPhrases()
        {
            using (SearchDatabaseWrapper db = Populated(false))
            {
                // Topic 1 comes first because the "installing" row was added before "install".
                Assert.Equal(new[] { 1, 0 }, db.LookupStem("instal").Select(e => e.TopicId));
                Assert.Empty(db.LookupStem("nosuch"));
                // The pattern is matched against the phrase text, not the stem. So "instal*" finds
                // all three rows, including the "install" filed under "setup".
                Assert.Equal(3, db.LookupPattern("instal*").Count);
                Assert.Equal("installing", Assert.Single(db.LookupPattern("installing")).Phrase);

                Assert.Equal(2, db.LookupPhrases("instal").Rows.Count);
                // An unknown stem gives null, not an empty table.
                Assert.Null(db.LookupPhrases("nosuch"));
                DataTable all = db.LookupPhrases();
                Assert.Equal(3, all.Rows.Count);
                // The last row is phrase 3: the stem "setup" with the text "install" on
                // Welcome.htm, which is topic 0.
                Assert.Equal(("setup", "install", "Content/Welcome.htm"), ((string)all.Rows[2]["Stem"], (string)all.Rows[2]["Text"], (string)all.Rows[2]["Path"]));
                // The arguments are a start ID and a row count, so (2, 1) returns only the row
                // with ID 2.
                Assert.Equal(2L, Assert.Single(db.LookupPhrases(2, 1).Rows.Cast<DataRow>())["ID"]);
                Assert.Equal(3, db.CountPhrases());

                Assert.Equal(new object[] { "Welcome", "Install" }, db.LookupTopics().Rows.Cast<DataRow>().Select(r => r["Title"]));
                Assert.Equal(new[] { "instal", "setup" }, db.GetStems());
                Assert.Equal("Content/Install.htm", db.GetUrl(1).ToString());
                Assert.Equal("Content/Welcome.htm", db.GetFilePath(0));
                Assert.Equal(1, db.GetFileID("Content/Install.htm"));
                // A path that is not in the database gives -1.
                Assert.Equal(-1, db.GetFileID("Content/Missing.htm"));
                Assert.Equal(1, db.LastTopicID);
            }
        }

        [Fact]
        public void MergeIntoAddsRowsUnderTheOtherDatabasesIds()
        {
            using (SearchDatabaseWrapper source = Populated(false))
            using (SearchDatabaseWrapper other = SearchDatabaseWrapper.InstallDatabase(TestFiles.TempFolder(), "Other", false))
            {
                // The other database already holds Other.htm as topic 0, so the merged topics must
                // take new IDs there.
                other.AddSourceFile(new Url("Other.htm"), 0, null);
                other.AddTopicEntry("other", Entry("other", 0, 0, 1));

                source.MergeInto(other);

                // One existing row plus the three merged rows gives 4.
                Assert.Equal(4, other.CountPhrases());
                Assert.Equal(new[] { "other", "instal", "setup" }, other.GetStems());
                int install = other.GetFileID("Content/Install.htm");
                Assert.Equal(1, install);
                // The "instal" lookup returns the remapped topic IDs in the source's order, with
                // Install.htm, now ID 1, first.
                Assert.Equal(new[] { install, other.GetFileID("Content/Welcome.htm") }, other.LookupStem("instal").Select(e => e.TopicId));
            }
        }

        [Fact]
        public void AdminSettingsAreStoredAndReadBack()
        {
            using (SearchDatabaseWrapper db = SearchDatabaseWrapper.InstallDatabase(TestFiles.TempFolder(), "Search", false))
            {
                // A new database reports stored version -1 and change count 0.
                Assert.Equal(-1, db.GetStoredDatabaseVersion());
                Assert.Equal(0, db.GetChangeCount());

                db.Language = "de";
                db.NGramSize = 3;
                db.PreMerged = true;
                db.SearchType = XmlLanguageManager.SearchType.WordAndStem;
                db.IncrementChangeCount();
                db.IncrementChangeCount();

                Assert.Equal(("de", 3, true, XmlLanguageManager.SearchType.WordAndStem), (db.Language, db.NGramSize, db.PreMerged, db.SearchType));
                Assert.Equal(2, db.GetChangeCount());
                // After the settings are written, the stored version equals DatabaseVersion.
                Assert.Equal(SearchDatabaseWrapper.DatabaseVersion, db.GetStoredDatabaseVersion());
            }
        }

        [Fact]
        public void LicenceStampIsWrittenOnlyOutsideTheTrial()
        {
            using (SearchDatabaseWrapper trial = Populated(false))
            {
                // Under trial, the licence is an empty string and HasValidLicense is false.
                Assert.Equal("", trial.GetLicense());
                Assert.False(trial.HasValidLicense());
            }

            // The licensed database must be built with InTrial false. The finally restores true so
            // later tests keep the trial state.
            GlobalVariables.InTrial = false;
            try
            {
                using (SearchDatabaseWrapper licensed = Populated(false))
                {
                    Assert.NotEqual("", licensed.GetLicense());
                    Assert.True(licensed.HasValidLicense());
                }
            }
            finally
            {
                GlobalVariables.InTrial = true;
            }
        }

        /// <summary>
        /// Topics 0 and 1; phrase rows 1 (instal: installing), 2 (instal: install) and 3
        /// (setup: install).
        /// </summary>
        private static SearchDatabaseWrapper Populated(bool webSafe)
        {
            // Each call installs into its own random temp folder, so the fixtures never share a
            // file.
            SearchDatabaseWrapper db = SearchDatabaseWrapper.InstallDatabase(TestFiles.TempFolder(), "Search", webSafe);
            db.AddSourceFile(new Url("Content/Welcome.htm") { Title = "Welcome" }, 0, null);
            db.AddSourceFile(new Url("Content/Install.htm") { Title = "Install" }, 0, null);
            db.AddTopicEntry("instal", Entry("installing", 1, 0, 5));
            // AddTopicEntries adds the same entry once for each listed stem, which gives rows 2
            // (instal) and 3 (setup).
            db.AddTopicEntries(new List<string> { "instal", "setup" }, Entry("install", 0, 3, 2));
            return db;
        }

        private static IndexEntry Entry(string phrase, int topic, int wordIndex, int rating)
        {
            return new IndexEntry { Phrase = phrase, TopicId = topic, WordIndex = wordIndex, Rating = rating };
        }
    }
}
