/*
 * Fills the search database for the built-in help format. DoImport saves the source XML into the
 * cache folder. For a remote source it first copies the data files named in the XML attributes,
 * the skin and its stylesheet, then tries a prebuilt SQL database. Only when that fails, or for a
 * local source, does it convert the index database into stems, phrases and entries. Copies whose
 * path comes from XML resolve it against the source folder and the cache folder in parallel, and
 * are skipped when the local target falls outside OutputFolder.
 */
using System;
using System.Windows.Forms;
using System.Xml;
using TELTATRO.CoreKit;
using TELTATRO.XmlKit;
using TELTATRO.IndexingBaseKit;

namespace TELTATRO.IndexingSqlKit
{
    public class DotNetHelpDatabaseImporter : DatabaseImporter
    {
        private IUrl mSkinFile;
        private IUrl mSourceSkinFile;
        private int mProgressMax;

        public DotNetHelpDatabaseImporter(IUrl db) : base(db)
        {
        }

        protected override void DoImport()
        {
            // Remote mode is also forced for the brand checked here, so that build takes the
            // download route even for local files.
            bool remote = Branding.Name == Brand.ZALLELIA || !SourceUrl.IsLocalFile;

            string searchFileName = XmlNodeWrapper.GetAttributeString(SourceDocument.DocumentElement, "SearchDatabase");
            // Without a SearchDatabase attribute there is nothing to convert, yet Import still
            // saves the info file for the empty template database.
            if (string.IsNullOrEmpty(searchFileName))
                return;

            IUrl searchFileUrl = new Url(SourceUrl.ToFolder(), searchFileName);
            // Saved before any download, so OutputUrl exists even when a later step returns early.
            XmlDocumentWrapper.Save(SourceDocument, OutputUrl);

            if (remote)
            {
                DownloadDataFile("Index");
                DownloadDataFile("Concepts");
                DownloadDataFile("Glossary");
                DownloadDataFile("Alias");
                DownloadDataFile("Synonyms");
                DownloadDataFile("SearchFilterSet");
                // The out parameter keeps the skin's source URL, which DownloadSkinData needs to
                // find the stylesheet beside the original.
                mSkinFile = DownloadDataFile("Skin", out mSourceSkinFile);
                if (mSkinFile != null)
                {
                    DownloadSkinData();
                }
                // A copied prebuilt database ends the import. Otherwise DownloadSdf has reset the
                // template, and conversion follows.
                if (DownloadSdf())
                    return;
                ExecContext.ThrowOnAborted();
            }

            IndexDatabase db = new IndexDatabase();
            db.ExecContext = ExecContext;
            db.Load(searchFileUrl);
            db.LoadChunks();

            Database.PreMerged = db.PreMerged;
            Database.NGramSize = db.NGramSize;
            Database.SearchType = db.SearchType;
            Database.Language = Language;

            IUrl remoteSite = ContentBaseUrl;
            // File IDs are acquired before any phrase is added. Each path is first rebased onto
            // ContentBaseUrl by ToRootFrom.
            foreach (IUrl url in db.SourceFiles)
            {
                ExecContext.ThrowOnAborted();

                IUrl newUrl = url.ToRootFrom(remoteSite);
                Database.AcquireFileID(newUrl, 0);
            }

            // Progress counts stems: with 200 stems the range is 0 to 200 and each processed stem
            // adds one. A skipped stem does not advance it, so the bar can end short of its
            // maximum.
            ExecContext.SetProgress(0, db.Database.Values.Count);

            foreach (IndexStem indexStem in db.Database.Values)
            {
                int stemId;

                try
                {
                    stemId = Database.AcquireStemID(indexStem.Stem);
                }
                catch (SearchDatabaseWrapperException)
                {
                    continue;
                }

                ExecContext.ThrowOnAborted();

                foreach (IndexPhrase indexPhrase in indexStem.Phrases.Values)
                {
                    int phraseDefId = Database.AcquirePhraseDefinitionID(indexPhrase.Phrase);

                    ExecContext.ThrowOnAborted();

                    foreach (IndexEntry entry in indexPhrase.Entries)
                    {
                        Database.AddPhrase(stemId, phraseDefId, entry.TopicId, entry.WordIndex, entry.StartPosition, entry.EndPosition, entry.Rating);
                    }
                }

                ExecContext.IncProgress(1);
            }
        }

        protected void DownloadChunks(IUrl localSearch)
        {
            IUrl remoteFolder = SourceSearchUrl.ToFolder();

            XmlDocument helpSystem = new XmlDocument();
            XmlDocumentWrapper.Load(helpSystem, localSearch);
            UrlList chunkUrls = XmlNodeWrapper.GetUrlList(helpSystem.DocumentElement, "chunkfiles", remoteFolder);

            // With 5 chunks the bar range is set to 20 and each copied chunk adds one; with no
            // chunks the range falls back to 100.
            mProgressMax = chunkUrls.Count * 3;

            if (mProgressMax == 0)
            {
                mProgressMax = 100;
                ExecContext.SetProgress(0, mProgressMax);
            }
            else
            {
                ExecContext.SetProgress(0, chunkUrls.Count * 4);
            }

            foreach (IUrl url in chunkUrls)
            {
                ExecContext.ThrowOnAborted();

                IUrl remote = new Url(remoteFolder, url);
                IUrl relative = url.ToRelative(remoteFolder);
                IUrl local = new Url(DataFolder, relative);

                // Chunk paths come from the help system XML, so any chunk that resolves outside
                // the cache folder is skipped.
                if (!IsInsideFolder(OutputFolder, local))
                    continue;

                FileSystem.Shared.CopyFile(remote, local);

                ExecContext.IncProgress(1);
            }
        }

        protected IUrl DownloadDataFile(string prop)
        {
            IUrl remote;
            return DownloadDataFile(prop, out remote);
        }

        protected IUrl DownloadDataFile(string prop, out IUrl remote)
        {
            ExecContext.ThrowOnAborted();

            // remote stays null when the attribute is missing. It is set before the containment
            // test, so a caller can get a remote URL together with a null local result.
            remote = null;

            string relativePath = XmlNodeWrapper.GetAttributeString(SourceDocument.DocumentElement, prop);
            if (string.IsNullOrEmpty(relativePath))
                return null;

            IUrl url = new Url(relativePath);
            remote = new Url(SourceUrl.ToFolder(), url);
            IUrl local = new Url(OutputFolder, url);
            if (!IsInsideFolder(OutputFolder, local))
                return null;
            FileSystem.Shared.CopyFile(remote, local);
            return local;
        }

        /// <summary>
        /// Compares full file-system paths without regard to case. The base gets exactly one
        /// trailing separator, so C:\Out does not match C:\Output\a.xml. It does match
        /// C:\Out\a.xml, and also a path with .. segments that resolves back inside C:\Out.
        /// </summary>
        private static bool IsInsideFolder(IUrl folder, IUrl file)
        {
            string basePath = System.IO.Path.GetFullPath(new Url(folder).ToFileSystemPath())
                .TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar)
                + System.IO.Path.DirectorySeparatorChar;
            string filePath = System.IO.Path.GetFullPath(new Url(file).ToFileSystemPath());
            return filePath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        protected IUrl DownloadDataFile(IUrl remote)
        {
            // Resolves the remote URL against DataFolder and copies the file there.
            IUrl local = new Url(DataFolder, remote);
            FileSystem.Shared.CopyFile(remote, local);
            return local;
        }

        protected bool DownloadSdf()
        {
            // Falls back to the default layout when the source names no SQL database. The info
            // file has the same path with the mcsdb extension.
            string relativePath = XmlNodeWrapper.GetAttributeString(SourceDocument.DocumentElement, "SearchSqlDatabase");
            if (string.IsNullOrEmpty(relativePath))
                relativePath = "Data/Search.mcsdbf/Search.s3db";

            IUrl sdf = new Url(SourceUrl.ToFolder(), relativePath);
            IUrl infoSdf = sdf.ToExtension("mcsdb");

            if (TryDownloadDatabaseFiles(sdf, infoSdf))
                return true;

            // The second attempt uses the .gif-suffixed pair.
            sdf = sdf.ToExtension("s3db.gif");
            infoSdf = infoSdf.ToExtension("mcsdb.gif");
            if (TryDownloadDatabaseFiles(sdf, infoSdf))
                return true;

            // Both attempts failed, and a failed attempt may already have deleted the local files.
            // The template is therefore recreated and reconnected so conversion can write into it.
            Database.Disconnect();
            CreateDatabase();
            Database.Connect();
            return false;
        }

        protected void DownloadSkinData()
        {
            XmlDocument skinFile = new XmlDocument();
            XmlDocumentWrapper.Load(skinFile, mSkinFile);

            XmlNode stylesheetNode = XmlNodeWrapper.LookupChild(skinFile.DocumentElement, "Stylesheet");
            // A skin without a Stylesheet child needs nothing more.
            if (stylesheetNode == null)
                return;

            string stylesheetLink = XmlNodeWrapper.GetAttributeString(stylesheetNode, "Link", null);
            // The Link is resolved beside both the original skin and its local copy, so the
            // stylesheet keeps the same position relative to the skin.
            IUrl sourceStylesheetUrl = new Url(mSourceSkinFile.ToFolder(), stylesheetLink);
            IUrl stylesheetUrl = new Url(mSkinFile.ToFolder(), stylesheetLink);

            if (!sourceStylesheetUrl.DoesFileExist())
                return;

            if (!IsInsideFolder(OutputFolder, stylesheetUrl))
                return;

            FileSystem.Shared.CopyFile(sourceStylesheetUrl, stylesheetUrl);
        }
    }
}
