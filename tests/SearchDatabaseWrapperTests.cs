using TELTATRO.CoreKit;
using TELTATRO.IndexingBaseKit;
using TELTATRO.IndexingSqlKit;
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
                int topic = db.AddSourceFile(new Url("Content/Welcome.htm") { Title = "Welcome" }, 0, null);
                db.AddTopicEntry("instal", new IndexEntry { Phrase = "installing", TopicId = topic, WordIndex = 4, Rating = 3 });

                IndexEntry found = Assert.Single(db.LookupStem("instal"));
                Assert.Equal("installing", found.Phrase);
                Assert.Equal(0, found.TopicId);
                Assert.Equal(4, found.WordIndex);
                Assert.Equal(3, found.Rating);
            }
        }
    }
}
