/*
 * Tests importing from the cache info file that an earlier import wrote. The first test builds the
 * sample into one folder, then imports that folder's cache into a second output. It changes the
 * source database and checks that the copy is kept until the cache info's LastCacheBuildTime moves
 * an hour ahead. After that, the next import replaces the copy. The second test deletes the Data
 * folder beside a cache info file and expects no database and no new cache info.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using TELTATRO.CoreKit;
using TELTATRO.XmlKit;
using Xunit;

namespace TELTATRO.IndexingSqlKit.Tests
{
    public class CacheImportTests
    {
        [Fact]
        public void CacheImportCopiesTheCacheAndReplacesItOnlyWhenTheSourceIsNewer()
        {
            // Both URLs are read inside the using block and used after the source importer is
            // disposed, because only the files on disk matter here.
            IUrl sourceCache, sourceSdf;
            using (DatabaseImporter source = TestFiles.Import(TestFiles.SampleHelp, TestFiles.TempFolder()))
            {
                sourceCache = source.CacheInfoUrl;
                sourceSdf = source.SdfUrl;
            }

            IUrl output = TestFiles.TempFolder();
            using (DatabaseImporter copy = TestFiles.Import(sourceCache, output))
            {
                // Six phrases and a last topic ID of 2 are what the sample help gives, with its
                // three topics numbered from 0.
                Assert.Equal(6, copy.Database.CountPhrases());
                Assert.Equal(2, copy.Database.LastTopicID);
                Assert.True(copy.CacheInfoUrl.DoesFileExist());
            }

            using (var db = new SearchDatabaseWrapper(sourceSdf))
            {
                db.Connect();
                // This stem is written only to the source database, so finding it in the output
                // shows whether the copy was redone.
                db.AcquireStemID("later");
            }
            using (DatabaseImporter reused = TestFiles.Import(sourceCache, output))
            {
                Assert.Equal(6, reused.Database.CountPhrases());
                // The cache build time has not changed, so the earlier copy stays and the new stem
                // is absent.
                Assert.DoesNotContain("later", Stems(reused.SdfUrl));
            }

            var info = new XmlDocument();
            XmlDocumentWrapper.Load(info, sourceCache);
            // Moving LastCacheBuildTime one hour past now makes the source look newer than the
            // copy, so this import replaces it.
            XmlNodeWrapper.SetAttribute(info.DocumentElement, "LastCacheBuildTime", DateTime.Now.AddHours(1));
            XmlDocumentWrapper.Save(info, sourceCache);
            using (DatabaseImporter replaced = TestFiles.Import(sourceCache, output))
                Assert.Contains("later", Stems(replaced.SdfUrl));
        }

        [Fact]
        public void CacheWithoutItsDatabaseIsNotCopiedAndGivesNoDatabase()
        {
            IUrl cache;
            using (DatabaseImporter source = TestFiles.Import(TestFiles.SampleHelp, TestFiles.TempFolder()))
                cache = source.CacheInfoUrl;
            // Removing the Data folder takes away the database that the cache info refers to.
            FileSystem.Shared.DeleteFolder(cache.ToFolder().AddFolder("Data"));

            using (DatabaseImporter importer = TestFiles.Import(cache, TestFiles.TempFolder()))
            {
                Assert.Null(importer.SearchDatabase);
                Assert.False(importer.CacheInfoUrl.DoesFileExist());
            }
        }

        /// <summary>
        /// Opens a separate connection to read the stems, and the wrapper is disposed as the list
        /// is returned.
        /// </summary>
        private static List<string> Stems(IUrl sdf)
        {
            using (var db = new SearchDatabaseWrapper(sdf))
            {
                db.Connect();
                return db.GetStems();
            }
        }
    }
}
