/*
 * Builds a local SQL search database for a help system and caches it. Create picks the importer. A
 * URL tagged Competitor goes to a factory loaded by reflection from a separate assembly, and any
 * other URL gets a DotNetHelpDatabaseImporter. Import runs Init once to derive every cache path
 * from the source URL. It then does one of three things: reconnects to a cache whose build time is
 * current, copies a prebuilt database, or recreates the template database, lets the subclass's
 * DoImport fill it and saves the info XML. The path fields stay null until Init has run.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Forms;
using System.Xml;
using TELTATRO.CoreKit;
using TELTATRO.SqlKit;
using TELTATRO.XmlKit;
using TELTATRO.AppKit;
using TELTATRO.IndexingBaseKit;

namespace TELTATRO.IndexingSqlKit
{
    public abstract class DatabaseImporter : Controller, ISearchDatabaseImporter
    {
        /// <summary>
        /// Stored in the source URL's Tag. Type unboxes that Tag, so every importer's source URL
        /// must carry one of these values.
        /// </summary>
        public enum HelpSystemType
        {
            Flare,
            Competitor
        }

        /// <summary>
        /// Root under which Init creates the cache folder for each help system. Set
        /// OutputBaseFolder before Init to move it, because paths Init has already derived do not
        /// follow later changes.
        /// </summary>
        private IUrl mOutputBaseFolder = CacheFolder;
        private IUrl mOutputFolder;
        private IUrl mOutputUrl;
        private bool mClearOld;
        private IUrl mContentBaseUrl;
        /// <summary>
        /// Maps each locally copied file to the URL it was copied from. Copying to the same local
        /// path again overwrites the entry.
        /// </summary>
        private Dictionary<IUrl, IUrl> mLocalToRemoteFileMap = new Dictionary<IUrl, IUrl>();
        /// <summary>
        /// Stays MinValue unless a Flare source supplies BuildTime or a caller sets it. It feeds
        /// both the cache folder name and the HelpSystemBuildTime info attribute.
        /// </summary>
        private DateTime mHelpSystemBuildTime = DateTime.MinValue;
        private string mHelpSystemGuid = "";
        private string mLanguage = "";
        private XmlDocument mSourceDocument;
        private IUrl mSourceSearchUrl;
        private IUrl mSourceUrl;
        private IUrl mDataFolder;
        private XmlDocument mInfoDocument;
        private IUrl mInfoUrl;
        private IUrl mSdfInfoUrl;
        private IUrl mSdfUrl;
        private IUrl mTempCacheFolder;
        private SearchDatabaseWrapper mDatabase;
        /// <summary>
        /// Part of the cache folder name, so changing it makes Init choose a new folder instead of
        /// reusing caches built under another value.
        /// </summary>
        private int mImporterVersion = 2;

        protected abstract void DoImport();

        /// <summary>
        /// Only records the source; Init fills in all derived paths.
        /// </summary>
        public DatabaseImporter(IUrl db) : base(new ExecContext())
        {
            mSourceUrl = db;
        }

        public static DatabaseImporter Create(IUrl url)
        {
            DatabaseImporter importer;

            // Only a Tag that is a HelpSystemType equal to Competitor takes the external path. A
            // null Tag, a Tag of another type or Flare falls through to the built-in importer.
            if (url.Tag is HelpSystemType && (HelpSystemType)url.Tag == HelpSystemType.Competitor)
            {
                Url module = new Url("app:TELTATRO.IndexingExternalKit.dll");
                if (!module.DoesFileExist())
                {
                    // With this flag set, a missing assembly yields null instead of an exception,
                    // so callers must handle a null importer.
                    if (!GlobalVariables.DisableMissingAssemblyExceptions)
                    {
                        throw new Exception(Strings.Get(1, "Failed to load SQL Search Database Importer"));
                    }
                    return null;
                }

                try
                {
                    string type = "ExternalDatabaseImporter";
                    string ns = "TELTATRO.IndexingExternalKit";
                    Assembly assembly = Assembly.LoadFrom(module.ToFileSystemPath());
                    object[] parms = new object[] { url };

                    // The external factory is a static method that takes the URL. A missing type
                    // or method leaves a null that fails on this line, and the catch below
                    // rethrows it with the load-failure message.
                    importer = (DatabaseImporter)assembly.GetType(ns + "." + type).GetMethod("CreateExternal").Invoke(null, parms);
                }
                catch (Exception exc)
                {
                    throw new Exception(string.Format(Strings.Get(2, "Failed to load SQL Search Database Importer : {0}"), exc.Message));                    
                }
                return importer;
            }
            // The URL is wrapped in a new Url tagged Flare, so Type can unbox the Tag even when
            // the caller passed a URL with none.
            return new DotNetHelpDatabaseImporter(new Url(url) { Tag = HelpSystemType.Flare });
        }

        /// <summary>
        /// Caches the file locally if it is remote
        /// </summary>
        protected IUrl CacheFile(IUrl url)
        {
            // The test is on the help system's source, not on url. When the source is local, every
            // file is used in place and nothing is added to the map.
            if (mSourceUrl.IsLocalFile)
                return url;

            // The unsigned hash of the full URL is appended so that same-named files from
            // different folders do not collide. Casting to uint avoids a minus sign: a hash of -5
            // becomes 4294967291.
            IUrl localFile = TempCacheFolder.AddFile(url.NameWithoutExtension + ((uint)url.ToString().GetHashCode()).ToString(), url.Extension);
            FileSystem.Shared.CopyFile(url, localFile);
            mLocalToRemoteFileMap[localFile] = url;
            return localFile;
        }

        /// <summary>
        /// Copies url into a folder resolved against OutputFolder and can swap one suffix for
        /// another in the name. For example, oldsuffix htm and newsuffix xml turn Topic.htm into
        /// Topic.xml. Replace changes every occurrence of the dotted suffix.
        /// </summary>
        protected IUrl CopyFileToFolder(IUrl url, IUrl toFolder, string oldsuffix, string newsuffix)
        {
            IUrl outFolder = new Url(OutputFolder, toFolder);
            string filename = url.Name;
            if (oldsuffix != null)
                filename = filename.Replace("." + oldsuffix, "." + newsuffix);

            IUrl outFileURL = outFolder.AddFile(filename);
            FileSystem.Shared.CopyFile(url, outFileURL);
            mLocalToRemoteFileMap[outFileURL] = url;
            return outFileURL;
        }

        public XmlDocument InfoDocument
        {
            get { return mInfoDocument; }
        }

        /// <summary>
        /// Computed on each read; it is the default value for OutputBaseFolder.
        /// </summary>
        public static IUrl CacheFolder
        {
            get { return Url.CompanyUserLocalApplicationDataPath.AddFolder("CachedHelpSystems"); }
        }

        public IUrl CacheInfoUrl
        {
            get { return mInfoUrl; }
        }

        public bool ClearOld
        {
            get { return mClearOld; }
            set { mClearOld = value; }
        }

        public IUrl ContentBaseUrl
        {
            get { return mContentBaseUrl; }
            set { mContentBaseUrl = value; }
        }

        public SearchDatabaseWrapper Database
        {
            get { return mDatabase; }
            set { mDatabase = value; }
        }

        public IUrl DataFolder
        {
            get { return mDataFolder; }
        }

        public DateTime HelpSystemBuildTime
        {
            get { return mHelpSystemBuildTime; }
            set { mHelpSystemBuildTime = value; }
        }

        public string HelpSystemGuid
        {
            get { return mHelpSystemGuid; }
            set { mHelpSystemGuid = value; }
        }

        public string Language
        {
            get { return mLanguage; }
            set { mLanguage = value; }
        }

        public Dictionary<IUrl, IUrl> LocalToRemoteFileMap
        {
            get { return mLocalToRemoteFileMap; }
        }

        public IUrl OutputBaseFolder
        {
            get { return mOutputBaseFolder; }
            set { mOutputBaseFolder = value; }
        }

        public IUrl OutputFolder
        {
            get { return mOutputFolder; }
        }

        public IUrl OutputUrl
        {
            get { return mOutputUrl; }
            set { mOutputUrl = value; }
        }

        public IUrl SdfInfoUrl
        {
            get { return mSdfInfoUrl; }
        }

        public IUrl SdfUrl
        {
            get { return mSdfUrl; }
        }

        // ISearchDatabaseImporter Implementation

        public ISqlSearchDatabase SearchDatabase
        {
            get { return mDatabase; }
            // The setter casts, so assigning an ISqlSearchDatabase that is not a
            // SearchDatabaseWrapper throws InvalidCastException.
            set { mDatabase = (SearchDatabaseWrapper)value; }
        }

        public XmlDocument SourceDocument
        {
            get { return mSourceDocument; }
        }

        public IUrl SourceSearchUrl
        {
            get { return mSourceSearchUrl; }
        }

        public IUrl SourceUrl
        {
            get { return mSourceUrl; }
        }

        public IUrl TempCacheFolder
        {
            get { return mTempCacheFolder; }
        }

        public HelpSystemType Type
        {
            // Unboxes the source URL's Tag, so a null Tag or one of another type throws here. Init
            // and Import both read this property.
            get { return (HelpSystemType)mSourceUrl.Tag; }
        }

        // Protected

        protected void DeleteDatabase()
        {
            // Disconnects first, then deletes each of the three cache files only if it exists, so
            // this also works on a fresh folder. Because the info file goes too, a rebuild that
            // stops partway leaves nothing for Import's reuse checks to find.
            if (Database != null)
                Database.Disconnect();

            if (FileSystem.Shared.DoesFileExist(mSdfUrl))
                FileSystem.Shared.DeleteFile(mSdfUrl);

            if (FileSystem.Shared.DoesFileExist(mSdfInfoUrl))
                FileSystem.Shared.DeleteFile(mSdfInfoUrl);

            if (FileSystem.Shared.DoesFileExist(mInfoUrl))
                FileSystem.Shared.DeleteFile(mInfoUrl);
        }

        protected void CreateDatabase()
        {
            // Copies the empty template database pair from resources to the cache paths.
            // DeleteDatabase first removes the old pair and the info file.
            IUrl mcsdbf = new Url("resources:Databases/Search.mcsdbf/Search.mcsdb");
            IUrl sdf = new Url("resources:Databases/Search.mcsdbf/Search.s3db");

            DeleteDatabase();

            FileSystem.Shared.CopyFile(mcsdbf, mSdfInfoUrl);
            FileSystem.Shared.CopyFile(sdf, mSdfUrl);
        }

        protected bool TryDownloadDatabaseFiles(IUrl sdfFile, IUrl mcsdbfFile)
        {
            // Nothing is deleted unless both source files exist. After that the local database is
            // removed first, so a failed copy or connect returns false and leaves no local
            // database. Database must already be assigned because Connect is called on it.
            if (!sdfFile.DoesFileExist() || !mcsdbfFile.DoesFileExist())
                return false;

            DeleteDatabase();
            try
            {
                FileSystem.Shared.CopyFile(sdfFile, SdfUrl);
                FileSystem.Shared.CopyFile(mcsdbfFile, SdfInfoUrl);
                Database.Connect();
            }
            catch
            {
                return false;
            }

            return true;
        }

        public void Import()
        {
            // Init and TryGatherDataFiles run only when Init has not run yet. A false from
            // TryGatherDataFiles ends the import with nothing built.
            if (mInfoDocument == null)
            {
                Init();
                if (!TryGatherDataFiles())
                    return;
            }

            // A source with the same name as the info file Init writes is itself a built cache, so
            // its database is copied rather than converted.
            if (mSourceUrl.Name == "MadCapSearchCache.xml")
            {
                mDatabase = new SearchDatabaseWrapper(mSdfUrl);

                // Validate the build times to determine whether to copy 
                // the source database file and MadCapSearchCache.xml.

                IUrl dataBaseFileSdf_NotGif = mSourceUrl.ToFolder().AddFolder("Data").AddFolder("Search.mcsdbf").AddFile("Search.s3db");
                IUrl dataBaseFileMcsdb_NotGif = mSourceUrl.ToFolder().AddFolder("Data").AddFolder("Search.mcsdbf").AddFile("Search.mcsdb");

                IUrl dataBaseFileSdf_GIF = dataBaseFileSdf_NotGif.ToExtension("s3db.gif");
                IUrl dataBaseFileMcsdb_GIF = dataBaseFileSdf_NotGif.ToExtension("mcsdb.gif");

                // Reuses the local cache when its LastCacheBuildTime is at least the source's. A
                // source without that attribute counts as built now, so an existing local cache is
                // replaced. For example, local 10:00 and source 11:00 deletes the output folder
                // and copies again, while local 11:00 and source 10:00 reconnects and returns.
                if (mInfoUrl.DoesFileExist())
                {
                    XmlDocument searchInfoDoc = new XmlDocument();
                    XmlDocumentWrapper.Load(searchInfoDoc, mInfoUrl);
                    DateTime infoDocBuildTime = XmlNodeWrapper.GetAttributeDateTime(searchInfoDoc.DocumentElement, "LastCacheBuildTime", DateTime.MinValue);
                    DateTime sourceDocBuildTime = XmlNodeWrapper.GetAttributeDateTime(SourceDocument.DocumentElement, "LastCacheBuildTime", DateTime.Now);
                    
                    if (infoDocBuildTime < sourceDocBuildTime)
                    {
                            FileSystem.Shared.DeleteFolder(mOutputFolder);
                    }
                    else
                    {
                        mDatabase.Connect();
                        return;
                    }
                }

                // The plain names are tried first, then the .gif-suffixed copies.
                // When neither pair can be copied and connected, the cache file is not copied and
                // no database is returned, so the import reports failure and the next one retries.
                if (!TryDownloadDatabaseFiles(dataBaseFileSdf_NotGif, dataBaseFileMcsdb_NotGif))
                {
                    if (!TryDownloadDatabaseFiles(dataBaseFileSdf_GIF, dataBaseFileMcsdb_GIF))
                    {
                        Clear();
                        return;
                    }
                }
                // The source cache XML is copied only after a database has connected.
                CopyFileToFolder(mSourceUrl, OutputFolder, null, null);
                return;
            }
            else
            {
                // Only Flare sources get a reuse check, so Competitor imports always rebuild.
                if (Type == HelpSystemType.Flare)
                {
                    if (mInfoUrl.DoesFileExist())
                    {
                        XmlDocument infoDoc = new XmlDocument();
                        XmlDocumentWrapper.Load(infoDoc, mInfoUrl);
                        DateTime buildTime = XmlNodeWrapper.GetAttributeDateTime(infoDoc.DocumentElement, "HelpSystemBuildTime", DateTime.MinValue);
                        DateTime newBuildTime = XmlNodeWrapper.GetAttributeDateTime(SourceDocument.DocumentElement, "BuildTime", DateTime.MinValue);
                        // Equal times reuse the cache. Info 10:00 with source 10:00 reconnects,
                        // while source 10:30 rebuilds. A source without BuildTime reads as
                        // MinValue and so always reuses an existing info file.
                        if (newBuildTime <= buildTime)
                        {
                            mDatabase = new SearchDatabaseWrapper(mSdfUrl);
                            mDatabase.Connect();
                            return;
                        }
                    }
                }
                // ClearOld matters only on a rebuild. It removes everything in the cache folder,
                // downloaded data files included, before the template is copied back.
                if (mClearOld && mOutputFolder.DoesDirectoryExist())
                {
                    FileSystem.Shared.DeleteFolder(mOutputFolder);
                }

                // The template must exist and be connected before DoImport writes into Database.
                CreateDatabase();

                mDatabase = new SearchDatabaseWrapper(mSdfUrl);
                mDatabase.Connect();

                DoImport();

                // The info XML is saved only after DoImport returns, and CreateDatabase already
                // deleted the old file. An import that throws therefore leaves no info file, and
                // the next Import rebuilds. Here SearchDatabase is replaced with a path relative
                // to the output file's folder.
                XmlNodeWrapper.SetAttribute(mInfoDocument.DocumentElement, "SearchDatabase", SdfUrl.ToRelative(OutputUrl.ToFolder()));
                XmlNodeWrapper.SetAttribute(mInfoDocument.DocumentElement, "LastCacheBuildTime", DateTime.Now);
                XmlNodeWrapper.SetAttribute(mInfoDocument.DocumentElement, "LastCacheBuilder", Environment.UserName);
                XmlDocumentWrapper.Save(mInfoDocument, mInfoUrl);

                ExecContext.SetStatus(Strings.Get(3, "Done"));
            }
        }

        public void Init()
        {
            // Builds a fresh info document and derives every cache path. Calling it again
            // recomputes them from the current OutputBaseFolder, guid and build time.
            mInfoDocument = new XmlDocument();
            mInfoDocument.InnerXml = "<DatabaseSourceInfo/>";
            XmlNodeWrapper.SetAttribute(mInfoDocument.DocumentElement, "HelpSystem", mSourceUrl.ToString());
            XmlNodeWrapper.SetAttribute(mInfoDocument.DocumentElement, "HelpSystemGuid", mHelpSystemGuid);
            XmlNodeWrapper.SetAttribute(mInfoDocument.DocumentElement, "DatabaseVersion", SearchDatabaseWrapper.DatabaseVersion);

            IUrl localDatabaseFolder = mOutputBaseFolder;
            string name = mSourceUrl.NameWithoutExtension;

            // Load the Source Information
            mSourceDocument = new XmlDocument();
            // Only a Flare source is parsed here. For other types SourceDocument stays empty and
            // SourceSearchUrl stays null, so the subclass must gather what it needs.
            if (Type == HelpSystemType.Flare)
            {
                XmlDocumentWrapper.Load(mSourceDocument, mSourceUrl);

                XmlNode helpSystemNode = mSourceDocument.DocumentElement;
                String searchDatabaseName = XmlNodeWrapper.GetAttributeString(helpSystemNode, "SearchDatabase");
                mHelpSystemBuildTime = XmlNodeWrapper.GetAttributeDateTime(helpSystemNode, "BuildTime", DateTime.MinValue);

                mSourceSearchUrl = new Url(mSourceUrl.ToFolder(), searchDatabaseName);
                // A ContentBaseUrl set before Init wins; otherwise content is taken from the
                // source file's folder.
                if (mContentBaseUrl == null)
                    mContentBaseUrl = mSourceUrl.ToFolder();
            }
            // Written once the Flare branch has read BuildTime, so the info records the source's build
            // time, which the reuse check in Import compares with the source again.
            XmlNodeWrapper.SetAttribute(mInfoDocument.DocumentElement, "HelpSystemBuildTime", mHelpSystemBuildTime);
            
            name = mSourceUrl.Host + "_" + name;
            // Every value that should force a separate cache goes into the name. For example, host
            // H, source Default.xml, database version V and guid G give H_Default_2_V_<url
            // hash>_<time hash>_G. An empty guid leaves a trailing underscore.
            string folderName = name + "_" + mImporterVersion.ToString() + "_" + SearchDatabaseWrapper.DatabaseVersion.ToString() +
                "_" + ((uint)mSourceUrl.GetHashCode()).ToString() + "_" + ((uint)mHelpSystemBuildTime.GetHashCode()) +
                "_" + mHelpSystemGuid;
            
            IUrl localFolder = localDatabaseFolder.AddFolder(folderName);

            mOutputFolder = localFolder;
            
            // All cache paths sit under this one folder, so deleting OutputFolder removes the
            // database, info, data and cached files together.
            mTempCacheFolder = localFolder.AddFolder("CachedFiles");
            mInfoUrl = localFolder.AddFile("MadCapSearchCache", "xml");
            mDataFolder = localFolder.AddFolder("Data");

            IUrl databaseFolder = mDataFolder.AddFolder("Search.mcsdbf");
            mSdfInfoUrl = databaseFolder.AddFile("Search", "mcsdb");
            mSdfUrl = databaseFolder.AddFile("Search", "s3db");

            mOutputUrl = localFolder.AddFile(mSourceUrl.Name);

            XmlNodeWrapper.SetAttribute(mInfoDocument.DocumentElement, "SearchDatabase", mInfoUrl.ToFolder(), mSdfUrl);
            XmlNodeWrapper.SetAttribute(mInfoDocument.DocumentElement, "SearchDatabaseInfo", mSdfInfoUrl.ToFolder(), mSdfInfoUrl);
        }

        /// <summary>
        /// Hook that runs once after Init; a subclass returns false to stop Import.
        /// </summary>
        protected virtual bool TryGatherDataFiles()
        {
            return true;
        }

        public void Clear()
        {
            // Disposes the database and nulls it, so a second call does nothing. Import also calls
            // this when no prebuilt database could be copied.
            if (mDatabase != null)
            {
                mDatabase.Dispose();
                mDatabase = null;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private bool mDisposed = false;
        private void Dispose(bool disposing)
        {
            // The flag makes repeated Dispose calls no-ops; Dispose(false) only sets the flag.
            if (mDisposed)
                return;
            mDisposed = true;

            if (disposing)
            {
                this.Clear();
            }
        }
    }
}
