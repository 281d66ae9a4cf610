/*
 * Stores and queries a SQLite search index in which each Phrase row links a stem, a phrase text
 * and a source file, with each of those kept in its own table and referenced by integer ID.
 * AddTopicEntries resolves stem and phrase IDs through in-memory caches, backed by lookups and
 * inserts, and then either writes Phrase rows at once or buffers them in the way mPopulateType
 * selects: a dictionary for Bulk and TransactionCache, or a comma-separated temporary file for
 * TempFileCache. UseEntryCache must be set and InitializeProcessor called before entries arrive,
 * so that the buffer exists; StoreEntryCache flushes the buffer and Close releases it. A
 * single-row Admin table holds settings such as language, n-gram size, search type, change count
 * and an encrypted license string, and most of its accessors create that row on first use. The
 * query methods lock the shared Connection object around their commands.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SqlClient;
using System.IO;
using System.Text;
using System.Xml;
using System.Data;
using TELTATRO.AppKit;
using TELTATRO.CoreKit;
using TELTATRO.IndexingBaseKit;
using TELTATRO.IndexingKit;
using TELTATRO.SqlKit;
using TELTATRO.SQLiteKit;
using TELTATRO.XmlKit;

namespace TELTATRO.IndexingSqlKit
{
	public class SearchDatabaseWrapper : SQLiteDatabaseWrapper, ISqlSearchDatabase, ISearchDatabase, IController
	{
		#region Ivars

		private static byte[] smIV = new byte[16];
		/// <summary>
		/// Turned into a string with UTF-8 and passed as the cipher password by both
		/// GenerateLicense and RestoreLicense, so a stored license only decrypts while these bytes
		/// stay the same.
		/// </summary>
		private static byte[] smKey = new byte[32];
		private static string smData = "Example Corp 100 Sample Street Springfield";
		/// <summary>
		/// Written into a newly created Admin row and exposed through DatabaseVersion, so it can be
		/// compared with what GetStoredDatabaseVersion reads back.
		/// </summary>
		static int smDatabaseVersion = 5;

		/// <summary>
		/// Maps stem text to its Stem table ID. It is concurrent so cache hits need no lock, and it
		/// only ever gains IDs that GetStemID found in the table.
		/// </summary>
		private ConcurrentDictionary<string, int> mStemCache = new ConcurrentDictionary<string, int>();
		private SynonymFile mDownloadedSynonymFile = null;
		/// <summary>
		/// Starts as the list shared by FileIndexer; the StopWords property can replace it for this
		/// instance.
		/// </summary>
		private StringList mStopWords = FileIndexer.SharedStopWords;
		private SynonymFile mSynonymFile = null;
		private NameTable mNameTable = new NameTable();

		// Indicates if license was added this session, in order
		// to prevent the license from being written every single
		// time the database has something added.
		private bool mAddedLicenseThisSession = false;

		/// <summary>
		/// Chooses which buffer InitializeProcessor creates and which one CacheTopicEntries,
		/// StoreEntryCache and Close use. It starts as Bulk.
		/// </summary>
		private PopulateIndexEntryType mPopulateType = PopulateIndexEntryType.Bulk;
		/// <summary>
		/// When false, AddTopicEntries writes rows straight to the Phrase table and no buffer is
		/// involved.
		/// </summary>
		private bool mUseEntryCache = false;
		/// <summary>
		/// Temporary text file created in TempFileCache mode, holding one line per buffered entry
		/// in the form stemId,phraseDefId,topicId,wordIndex,rating.
		/// </summary>
		private Url mTopicCacheFile = null;
		/// <summary>
		/// Keyed by stem text, topic ID and word index, so a second entry for the same key merges
		/// its rating into the first instead of adding a row.
		/// </summary>
		private Dictionary<Tuple<string, int, int>, PhraseEntry> mPhraseEntryCache = null;

		/// <summary>
		/// Maps phrase text to its PhraseDefinition ID; unlike the stem cache, it also receives IDs
		/// from fresh inserts.
		/// </summary>
		private ConcurrentDictionary<string, int> mPhraseDefinitionCache = new ConcurrentDictionary<string, int>();

		#endregion

		/// <summary>
		/// The license is treated as valid when the Admin License value decrypts to the same text
		/// as the path of the file with ID 0. A missing or empty stored license returns false at
		/// once.
		/// </summary>
		public bool HasValidLicense()
		{
			string encryptedLicense = GetLicense();
			if (String.IsNullOrEmpty(encryptedLicense))
				return false;

			string proof = "";
			// GetFile returns null when no File row has ID 0, so ToString then throws and the
			// catch leaves proof as an empty string.
			try { proof = GetFile(0).ToString(); }
			catch(Exception) { }

			string decryptedLicense = RestoreLicense(encryptedLicense);
			return decryptedLicense == proof;
		}

		/// <summary>
		/// Encrypts the path text of the file with ID 0. If that row does not exist, GetFile
		/// returns null and the ToString call throws.
		/// </summary>
		protected string GenerateLicense()
		{
			string license = StringCipher.Encrypt(GetFile(0).ToString(), Encoding.UTF8.GetString(smKey));

			return license;
		}

		/// <summary>
		/// Any exception inside the block, including one from looking up file 0, makes this return
		/// an empty string instead of throwing.
		/// </summary>
		protected string RestoreLicense(string base64)
		{
			try
			{
				string proof = GetUrl(0).ToString();
				string license = StringCipher.Decrypt(base64, Encoding.UTF8.GetString(smKey));

				return license;
			}
			catch
			{
				return "";
			}
		}

		#region Constructors

		/// <summary>
		/// The connection is not opened here; InstallDatabase calls Connect itself after
		/// construction.
		/// </summary>
		public SearchDatabaseWrapper(IUrl db) : base(db)
		{
		}

		/// <summary>
		/// Copies the two template files from the resources into a new folder named after name with
		/// ".mcsdbf" appended. Each copy is named name with the extension mcsdb or s3db, and
		/// addWebSafeExtension appends ".gif" to both, giving for example mcsdb.gif. It returns a
		/// connected wrapper on the copied s3db file.
		/// </summary>
		public static SearchDatabaseWrapper InstallDatabase(IUrl folder, string name, bool addWebSafeExtension)
		{
			string binPrefix = "mcsdb";
			string dbPrefix = "s3db";
			if (addWebSafeExtension)
			{
				binPrefix += ".gif";
				dbPrefix += ".gif";
			}

			IUrl databaseFolder = folder.AddFolder(name + ".mcsdbf");
			IUrl originalBinUrl = new Url("resources:Databases/Search.mcsdbf/Search.mcsdb", UrlParseOptions.Default, UriKind.RelativeOrAbsolute);
			IUrl originalDbUrl = new Url("resources:Databases/Search.mcsdbf/Search.s3db", UrlParseOptions.Default, UriKind.RelativeOrAbsolute);
			IUrl outputBinUrl = databaseFolder.AddFile(name, binPrefix);
			IUrl outputDbUrl = databaseFolder.AddFile(name, dbPrefix);

			FileSystem.Shared.CopyFile(originalBinUrl, outputBinUrl);
			FileSystem.Shared.CopyFile(originalDbUrl, outputDbUrl);

			// Only the copied SQLite file is opened; the copied mcsdb file is not read here.
			SearchDatabaseWrapper db = new SearchDatabaseWrapper(outputDbUrl);
			db.Connect();

			return db;
		}

		#endregion

		#region Public Methods

		/// <summary>
		/// Must run after UseEntryCache is set and before entries are added. Without it the
		/// dictionary stays null, and CacheTopicEntries then skips storing entries in the
		/// dictionary modes.
		/// </summary>
		public void InitializeProcessor()
		{
			if (mUseEntryCache)
			{
				if (mPopulateType == PopulateIndexEntryType.TransactionCache || 
                    mPopulateType == PopulateIndexEntryType.Bulk)
                {
					mPhraseEntryCache = new Dictionary<Tuple<string, int, int>, PhraseEntry>();
				}
                else if (mPopulateType == PopulateIndexEntryType.TempFileCache)
                {
					mTopicCacheFile = Url.GenerateTemporary("txt");
				}
			}
		}

		/// <summary>
		/// The dictionary is cleared without being written, so StoreEntryCache must be called first
		/// or its buffered entries are lost. In TempFileCache mode the temporary file is deleted.
		/// </summary>
		public override void Close()
		{
			if (mPopulateType == PopulateIndexEntryType.TransactionCache || 
                mPopulateType == PopulateIndexEntryType.Bulk)
			{
				if (mPhraseEntryCache != null)
				{
					mPhraseEntryCache.Clear();
					mPhraseEntryCache = null;
				}
			}
            else if (mPopulateType == PopulateIndexEntryType.TempFileCache && mTopicCacheFile != null)
            {
				FileSystem.Shared.TryDeleteFile(mTopicCacheFile);
			}

			base.Close();
		}

		/// <summary>
		/// Checks the cache first, then the table, and inserts only when GetStemID reports -1.
		/// </summary>
		public int AcquireStemID(string word)
		{
			int id;
			if (mStemCache.TryGetValue(word, out id))
			{
				return id;
			}

			id = GetStemID(word);
			if (id >= 0)
			{
				mStemCache.TryAdd(word, id);
				return id;
			}

			// A newly inserted ID is returned without being cached. The next call for the same
			// word then finds it through GetStemID and caches it at that point.
			return InsertStem(word);
		}

		/// <summary>
		/// Works like AcquireStemID, but it also caches the ID returned by a fresh insert when that
		/// ID is not negative.
		/// </summary>
		public int AcquirePhraseDefinitionID(string word)
		{
			int id;
			if (mPhraseDefinitionCache.TryGetValue(word, out id))
			{
				return id;
			}

			id = GetPhraseDefinitionID(word);
			if (id >= 0)
			{
				mPhraseDefinitionCache.TryAdd(word, id);
				return id;
			}

			id = InsertPhraseDefinition(word);
			if (id > -1) 
			{
				mPhraseDefinitionCache.TryAdd(word, id);
			}
			return id;
		}

        public int InsertStem(string word)
        {
            // The lock is held through GetLastIdentity, so no other insert made through this
            // wrapper can run between the commit and reading back the new ID.
            lock (Connection)
            {
                try
                {
                    using (DbTransaction trans = Connection.BeginTransaction())
                    {
                        using (DbCommand cmd = CreateCommand())
                        {
                            cmd.CommandText =
                                "INSERT INTO [Stem] ([Text]) VALUES (@Text )";

                            AddWithValue(cmd, "@Text", word);
                            cmd.ExecuteNonQuery();
                        }
                        trans.Commit();
                    }
                }
                catch (Exception ex)
                {
                    // Any failure in the insert is rethrown wrapped, with the table name attached.
                    throw new SearchDatabaseWrapperException(null, ex, "Stem");
                }

                return GetLastIdentity();
            }
        }

        public int InsertPhraseDefinition(string word)
        {
            lock (Connection)
            {
                try
                {
                    using (DbTransaction trans = Connection.BeginTransaction())
                    {
                        using (DbCommand cmd = CreateCommand())
                        {
                            cmd.CommandText = "INSERT INTO [PhraseDefinition] ([Text]) VALUES (@Text)";

                            AddWithValue(cmd, "@Text", word);
                            cmd.ExecuteNonQuery();
                        }
                        trans.Commit();
                    }
                }
                catch (Exception ex)
                {
                    throw new SearchDatabaseWrapperException(null, ex, "PhraseDefinition");
                }

                return GetLastIdentity();
            }
        }

        /// <summary>
        /// Returns -1 when no row matches, because ExecuteScalar yields null for an empty result.
        /// AcquireStemID relies on that value to decide when to insert.
        /// </summary>
        public int GetStemID(string word)
        {
            lock (Connection)
            {
                try
                {
                    using (DbCommand cmd = CreateCommand())
                    {
                        cmd.CommandText = "SELECT ID FROM [Stem] WHERE Text = @Text";
                        AddWithValue(cmd, "@Text", word, SqlDbType.NVarChar);

                        object val = cmd.ExecuteScalar();
                        if (val == null)
                        {
                            return -1;
                        }
                        else
                        {
                            return Convert.ToInt32(val);
                        }
                    }
                }
                catch (Exception ex)
                {
                    throw new SearchDatabaseWrapperException(null, ex, "Stem");
                }
            }
        }

        public int GetPhraseDefinitionID(string word)
        {
            lock (Connection)
            {
                try
                {
                    using (DbCommand cmd = CreateCommand())
                    {
                        cmd.CommandText = "SELECT ID FROM [PhraseDefinition] WHERE Text = @Text";
                        AddWithValue(cmd, "@Text", word, SqlDbType.NVarChar);

                        object val = cmd.ExecuteScalar();
                        if (val == null)
                        {
                            return -1;
                        }
                        else
                        {
                            return Convert.ToInt32(val);
                        }
                    }
                }
                catch (Exception ex)
                {
                    throw new SearchDatabaseWrapperException(null, ex, "PhraseDefinition");
                }
            }
        }

        public NameTable NameTable
		{
			get { return mNameTable; }
			set { mNameTable = value; }
		}

		public ISqlSearchDatabase Cache
		{
			// Both accessors throw NotSupportedException, so this interface member cannot be used
			// on this type.
			get { throw new NotSupportedException(); }
			set { throw new NotSupportedException(); }
		}

		public IUrl DatabaseUrl
		{
			get { return SourceUrl; }
		}

		public IUrl HelpSystemRootFolder { get; set; }

		public SynonymFile DownloadedSynonymFile
		{
			get { return mDownloadedSynonymFile; }
			set { mDownloadedSynonymFile = value; }
		}

		public string Language
		{
			get { return GetLanguage(); }
			set { SetLanguage(value); }
		}

		/// <summary>
		/// The highest File ID, or -1 when the File table is empty.
		/// </summary>
		public int LastTopicID
		{
			get { return GetLastFileID(); }
		}

		/// <summary>
		/// This property and the ones after it read and write the Admin row, which the getters and
		/// setters create first if it is missing.
		/// </summary>
		public int NGramSize
		{
			get { return GetNGramSize(); }
			set { SetNGramSize(value); }
		}

		public bool PreMerged
		{
			get { return GetPreMerged(); }
			set { SetPreMerged(value); }
		}

		public XmlLanguageManager.SearchType SearchType
		{
			get { return GetSearchType(); }
			set { SetSearchType(value); }
		}

		public StringList StopWords
		{
			get { return mStopWords; }
			set { mStopWords = value; }
		}

		public SynonymFile SynonymFile
		{
			get { return mSynonymFile; }
			set { mSynonymFile = value; }
		}

		/// <summary>
		/// Only url, fileType and contentLength reach the File table; the abstract text is not
		/// stored here. A path that is already present returns its existing ID.
		/// </summary>
		public int AddSourceFile(IUrl url, int fileType, string abstractText, int contentLength = -1)
		{
			return AcquireFileID(url, fileType, contentLength);
		}

		/// <summary>
		/// Stores a single stem through the public AddPhrase, which opens its own transaction.
		/// Start and end positions are always stored as 0.
		/// </summary>
		public void AddTopicEntry(string stem, IndexEntry entry)
		{
			int stemId = AcquireStemID(stem);
			int phraseDefId = AcquirePhraseDefinitionID(entry.Phrase);
			int topicId = entry.TopicId;
			int wordIndex = entry.WordIndex;
			int startPos = 0;
			int endPos = 0;
			int relevancy = entry.Rating;
			AddPhrase(stemId, phraseDefId, topicId, wordIndex, startPos, endPos, relevancy);
		}

		/// <summary>
		/// When not in trial, the license is generated and written once per session before any row
		/// is stored. Later calls skip this because of mAddedLicenseThisSession.
		/// </summary>
		public void AddTopicEntries(List<string> stems, IndexEntry entry)
		{
			if (!GlobalVariables.InTrial && !mAddedLicenseThisSession)
			{
				mAddedLicenseThisSession = true;
				SetLicense(GenerateLicense());
			}


			if (mUseEntryCache)
			{
				CacheTopicEntries(stems, entry);
			}
			else
			{
				InsertTopicEntries(stems, entry);
			}
		}

		/// <summary>
		/// Writes every stem of one entry in a single transaction, reusing one parameterized
		/// command. The phrase definition ID is resolved once because all stems share entry.Phrase.
		/// A non-fatal failure on one stem is logged and skipped, and the transaction still commits
		/// the rest.
		/// </summary>
		private void InsertTopicEntries(List<string> stems, IndexEntry entry)
		{
			// The lock is re-entrant for the same thread, so the AcquireStemID and
			// AcquirePhraseDefinitionID calls inside, which lock Connection again, do not block.
			lock (Connection)
			{
				using (DbTransaction trans = Connection.BeginTransaction())
				{
					string cmdString =
						"INSERT INTO [Phrase] ([StemID], [PhraseDefinitionID], [TopicID], [WordIndex], [StartPosition], [EndPosition], [Ranking]) VALUES (@StemID, @PhraseDefinitionID, @TopicID, @WordIndex, @StartPosition, @EndPosition, @Ranking )";

					using (DbCommand cmd = CreateCommand(cmdString))
					{
						SetupAddPhraseCommand(cmd);
						int phraseDefId = AcquirePhraseDefinitionID(entry.Phrase);

						foreach (string stem in stems)
						{
							int stemId = AcquireStemID(stem);

							int startPos = 0;
							int endPos = 0;

							try
							{
								AddPhrase(cmd, stemId, phraseDefId, entry.TopicId, entry.WordIndex, startPos, endPos, entry.Rating);
							}
							catch (Exception ex) when (!IsFatalException(ex))
							{
								ExecContext.LogException("AddPhrase: {0}", ex.Message);
							}
						}
					}

					trans.Commit();
				}
			}
		}

		/// <summary>
		/// Buffers one row per stem instead of writing it. For example, stems run and running for
		/// topic 7 at word index 3 give two keys. If run arrives again for topic 7 at index 3, the
		/// existing item keeps its first phrase definition ID, and its rating becomes the
		/// CombineRelevancy of the old and new ratings.
		/// </summary>
		private void CacheTopicEntries(List<string> stems, IndexEntry entry)
		{
			int phraseDefId = AcquirePhraseDefinitionID(entry.Phrase);
			foreach(string stem in stems)
			{
				int stemId = AcquireStemID(stem);

				if (mPopulateType == PopulateIndexEntryType.TransactionCache ||
					mPopulateType == PopulateIndexEntryType.Bulk)
				{
					if (mPhraseEntryCache != null)
					{
						var key = new Tuple<string, int, int>(stem, entry.TopicId, entry.WordIndex);
						if (!mPhraseEntryCache.ContainsKey(key))
						{
							mPhraseEntryCache.Add(key, new PhraseEntry { Entry = entry, PhraseDefinitionID = phraseDefId, StemID = stemId });
						}
						else
						{
							PhraseEntry value;
							mPhraseEntryCache.TryGetValue(key, out value);

							// The stored entry's IndexEntry gets the combined rating, and the item
							// is then written back under the same key.
							value.Entry.Rating = FileIndexer.CombineRelevancy(entry.Rating, value.Entry.Rating);

							mPhraseEntryCache[key] = value;
						}
					}

				}
				else if (mPopulateType == PopulateIndexEntryType.TempFileCache)
				{
					// The field order must match the parsing in StoreEntryCacheFile, which reads
					// exactly five comma-separated integers per line.
					FileSystem.Shared.TryAppendToFile(string.Format("{0},{1},{2},{3},{4}\n", stemId, phraseDefId, entry.TopicId, entry.WordIndex, entry.Rating), mTopicCacheFile);
				}
			}

			// Only Bulk mode flushes on its own, once the dictionary holds 100000 distinct keys.
			// TransactionCache keeps growing until StoreEntryCache is called.
			if (mPopulateType == PopulateIndexEntryType.Bulk && mPhraseEntryCache != null && mPhraseEntryCache.Count >= 100000)
			{
				StoreEntryCache(mPhraseEntryCache);
				mPhraseEntryCache.Clear();
			}
		}

		/// <summary>
		/// Flushes whatever the current mode buffered. In the dictionary modes the dictionary is
		/// emptied afterwards; in TempFileCache mode the whole file is read.
		/// </summary>
		public void StoreEntryCache()
		{
			if (mPopulateType == PopulateIndexEntryType.TransactionCache ||
				mPopulateType == PopulateIndexEntryType.Bulk)
			{
				if (mPhraseEntryCache != null)
				{
					StoreEntryCache(mPhraseEntryCache);
					mPhraseEntryCache.Clear();
				}
			}
			else if (mPopulateType == PopulateIndexEntryType.TempFileCache)
			{
				StoreEntryCacheFile();
			}
		}

		/// <summary>
		/// Inserts every buffered value in one transaction with one reused command, storing start
		/// and end positions as 0. Rows that fail with a non-fatal exception are logged and
		/// skipped.
		/// </summary>
		protected void StoreEntryCache(Dictionary<Tuple<string, int, int>, PhraseEntry> topicEntries)
		{
			lock (Connection)
			{
				using (DbTransaction trans = Connection.BeginTransaction())
				{
					string cmdString =
						"INSERT INTO [Phrase] ([StemID], [PhraseDefinitionID], [TopicID], [WordIndex], [StartPosition], [EndPosition], [Ranking]) VALUES (@StemID, @PhraseDefinitionID, @TopicID, @WordIndex, @StartPosition, @EndPosition, @Ranking )";

					using (DbCommand cmd = CreateCommand(cmdString))
					{
						SetupAddPhraseCommand(cmd);

						int startPos = 0;
						int endPos = 0;

						foreach (PhraseEntry entry in topicEntries.Values)
						{
							try
							{
								AddPhrase(cmd, entry.StemID, entry.PhraseDefinitionID, entry.Entry.TopicId, entry.Entry.WordIndex, startPos, endPos, entry.Entry.Rating);
							}
							catch (Exception ex) when (!IsFatalException(ex))
							{
								ExecContext.LogException("AddPhrase: {0}", ex.Message);
							}
						}
					}

					trans.Commit();
				}
			}
		}

		/// <summary>
		/// Writes a single buffered entry in its own transaction, with the same logging of
		/// non-fatal failures.
		/// </summary>
		protected void StoreEntryCache(PhraseEntry entry)
		{
			lock (Connection)
			{
				using (DbTransaction trans = Connection.BeginTransaction())
				{
					string cmdString =
						"INSERT INTO [Phrase] ([StemID], [PhraseDefinitionID], [TopicID], [WordIndex], [StartPosition], [EndPosition], [Ranking]) VALUES (@StemID, @PhraseDefinitionID, @TopicID, @WordIndex, @StartPosition, @EndPosition, @Ranking )";
					using (DbCommand cmd = CreateCommand(cmdString))
					{
						SetupAddPhraseCommand(cmd);

						int startPos = 0;
						int endPos = 0;

						try
						{
							AddPhrase(cmd, entry.StemID, entry.PhraseDefinitionID, entry.Entry.TopicId, entry.Entry.WordIndex, startPos, endPos, entry.Entry.Rating);
						}
						catch (Exception ex) when (!IsFatalException(ex))
						{
							ExecContext.LogException("AddPhrase: {0}", ex.Message);
						}
					}

					trans.Commit();
				}
			}
		}

		/// <summary>
		/// Reads the temporary file line by line. The number conversion sits outside the try block,
		/// so a malformed line throws out of the loop and the transaction is disposed without being
		/// committed.
		/// </summary>
		protected void StoreEntryCacheFile()
		{
			lock (Connection)
			{
				using (DbTransaction trans = Connection.BeginTransaction())
				{
					string cmdString =
						"INSERT INTO [Phrase] ([StemID], [PhraseDefinitionID], [TopicID], [WordIndex], [StartPosition], [EndPosition], [Ranking]) VALUES (@StemID, @PhraseDefinitionID, @TopicID, @WordIndex, @StartPosition, @EndPosition, @Ranking )";
					using (DbCommand cmd = CreateCommand(cmdString))
					{
						SetupAddPhraseCommand(cmd);

						int startPos = 0;
						int endPos = 0;

						foreach (string line in File.ReadLines(mTopicCacheFile.ToFileSystemPath()))
						{
							var values = line.Split(',');
							int stemId = Convert.ToInt32(values[0]);
							int phraseDefinitionId = Convert.ToInt32(values[1]);
							int topicId = Convert.ToInt32(values[2]);
							int wordIndex = Convert.ToInt32(values[3]);
							int rating = Convert.ToInt32(values[4]);

							try
							{
								AddPhrase(cmd, stemId, phraseDefinitionId, topicId, wordIndex, startPos, endPos, rating);
							}
							catch (Exception ex) when (!IsFatalException(ex))
							{
								ExecContext.LogException("AddPhrase: {0}", ex.Message);
							}
						}
					}

					trans.Commit();
				}
			}
		}

		/// <summary>
		/// Topic IDs are File table IDs, so this simply forwards to GetFile.
		/// </summary>
		public IUrl GetUrl(int topicId)
		{
			return GetFile(topicId);
		}

		public string GetAbstractText(IUrl url)
		{
			// Always returns null.
			return null;
		}

		/// <summary>
		/// Turns the caller's * wildcard into SQL %, so "run*" becomes "run%". Other LIKE wildcards
		/// pass through unchanged. Phrase strings are added to NameTable, so equal texts can share
		/// one string instance. Stem is left unset on the returned entries.
		/// </summary>
		public List<IndexEntry> LookupPattern(string pattern)
		{
			List<IndexEntry> entries = new List<IndexEntry>();

			string sqlpattern = pattern.Replace("*", "%");
			string cmdString = @"
SELECT     PhraseDefinition.Text, Phrase.TopicID, Phrase.WordIndex, Phrase.StartPosition, Phrase.EndPosition, Phrase.Ranking
FROM         Phrase INNER JOIN
                      PhraseDefinition ON Phrase.PhraseDefinitionID = PhraseDefinition.ID
WHERE     (PhraseDefinition.Text LIKE @sqlpattern)
";

			lock (Connection)
			{
				using (DbCommand cmd = CreateCommand(cmdString, Connection))
				{
					AddWithValue(cmd, "@sqlpattern", sqlpattern);
					using (DbDataReader reader = cmd.ExecuteReader())
					{
						DbDataReaderWrapper rdr = new DbDataReaderWrapper(reader);

						while (reader.Read())
						{
							int columnIndex = 0;
							IndexEntry entry = new IndexEntry();

							entry.Phrase = NameTable.Add(rdr.GetString(columnIndex++));
							entry.TopicId = rdr.GetInt(columnIndex++);
							entry.WordIndex = rdr.GetInt(columnIndex++);
							entry.StartPosition = rdr.GetInt(columnIndex++);
							entry.EndPosition = rdr.GetInt(columnIndex++);
							entry.Rating = rdr.GetInt(columnIndex++);

							entries.Add(entry);
						}
					}
				}
			}

			return entries;
		}

		public List<string> GetStems()
		{
			List<string> stems = new List<string>();
			// Ordering by ID returns stems in ascending ID order.
			string cmdString = "SELECT Text FROM Stem ORDER BY ID";

			lock (Connection)
			{
				using (DbCommand cmd = CreateCommand(cmdString, Connection))
				{
					using (DbDataReader reader = cmd.ExecuteReader())
					{
						DbDataReaderWrapper rdr = new DbDataReaderWrapper(reader);

						while (reader.Read())
						{
							string stem = rdr.GetString(0);
							stems.Add(stem);
						}
					}
				}
			}

			return stems;
		}

		/// <summary>
		/// An unknown stem gives -1 from GetStemID, and the query then only returns Phrase rows
		/// whose StemID equals that value. The stem filter sits in the inner join's ON clause,
		/// where it acts like a WHERE condition.
		/// </summary>
		public List<IndexEntry> LookupStem(string stem)
		{
			List<IndexEntry> entries = new List<IndexEntry>();
			int stemid = GetStemID(stem);

			string cmdString =
				" SELECT PhraseDefinition.Text, Phrase.TopicID, Phrase.WordIndex, Phrase.StartPosition, Phrase.EndPosition, Phrase.Ranking" +
				"   FROM Phrase " +
				" INNER JOIN PhraseDefinition " +
				" ON Phrase.PhraseDefinitionID = PhraseDefinition.ID" +
				" AND @stemid = Phrase.StemID ";

			lock (Connection)
			{
				using (DbCommand cmd = CreateCommand(cmdString, Connection))
				{
					AddWithValue(cmd, "@stemid", stemid);
					using (DbDataReader reader = cmd.ExecuteReader())
					{
						DbDataReaderWrapper rdr = new DbDataReaderWrapper(reader);

						while (reader.Read())
						{
							int columnIndex = 0;
							IndexEntry entry = new IndexEntry();
							entry.Stem = NameTable.Add(stem);
							entry.Phrase = NameTable.Add(rdr.GetString(columnIndex++));
							entry.TopicId = rdr.GetInt(columnIndex++);
							entry.WordIndex = rdr.GetInt(columnIndex++);
							entry.StartPosition = rdr.GetInt(columnIndex++);
							entry.EndPosition = rdr.GetInt(columnIndex++);
							entry.Rating = rdr.GetInt(columnIndex++);

							entries.Add(entry);
						}
					}
				}
			}

			return entries;
		}

		/// <summary>
		/// Throws InvalidCastException unless other is a SearchDatabaseWrapper. Every Phrase row is
		/// read with its stem text, phrase text and file path, and those are resolved to IDs in the
		/// target. IDs can therefore differ between the two databases; stem run might be ID 4 here
		/// and ID 12 there.
		/// </summary>
		public void MergeInto(ISearchDatabase other)
		{
			SearchDatabaseWrapper otherDb = (SearchDatabaseWrapper)other;

			string cmdString =
				" SELECT " +
				"    PhraseDefinition.Text, " +
				"    Stem.Text as Stem, " +
				"    File.FileType, " +
				"    File.ContentLength, " +
				"    File.Path, " +
				"    Phrase.WordIndex, " +
				"    Phrase.StartPosition, " +
				"    Phrase.EndPosition, " +
				"    Phrase.Ranking" +
				"   FROM Phrase " +
				" INNER JOIN File " +
				"    ON Phrase.TopicID = File.ID " +
				" INNER JOIN PhraseDefinition " +
				"    ON Phrase.PhraseDefinitionID = PhraseDefinition.ID " +
				" INNER JOIN Stem " +
				"    ON Phrase.StemID = Stem.ID ";

			// Only this database's lock is held while reading. Each otherDb call takes the
			// target's own lock, and otherDb.AddPhrase commits every row in a separate
			// transaction.
			lock (Connection)
			{
				using (DbCommand cmd = CreateCommand(cmdString, Connection))
				{
					using (DbDataReader reader = cmd.ExecuteReader())
					{
						DbDataReaderWrapper rdr = new DbDataReaderWrapper(reader);

						while (reader.Read())
						{
							int columnIndex = 0;
							string phrase = rdr.GetString(columnIndex++);
							string stem = rdr.GetString(columnIndex++);
							int fileType = rdr.GetInt(columnIndex++, 0);
							int contentLength = rdr.GetInt(columnIndex++, 0);
							string path = rdr.GetString(columnIndex++);
							int wordIndex = rdr.GetInt(columnIndex++);
							int startPosition = rdr.GetInt(columnIndex++);
							int endPosition = rdr.GetInt(columnIndex++);
							int rating = rdr.GetInt(columnIndex++);

							int stemId = otherDb.AcquireStemID(stem);

							int phraseDefinitionId = otherDb.AcquirePhraseDefinitionID(phrase);

							int fileID = otherDb.AcquireFileID(new Url(path), fileType, contentLength);

							otherDb.AddPhrase(stemId, phraseDefinitionId, fileID, wordIndex, startPosition, endPosition, rating);
						}
					}
				}
			}
		}

		public void SetTitle(int topicId, string title)
		{
			SetFileTitle(topicId, title);
		}

		#endregion

		#region SearchDatabaseWrapper-specific Methods

		// Returns the last inserted Identity (autonumber)
		public int AddPhrase(int stemid, int phraseDefId, int topic, int wordIndex, int start, int end, int ranking)
		{
			// The flag is set before SetLicense runs, so if generating the license throws, no
			// second attempt is made this session.
			if (!GlobalVariables.InTrial && !mAddedLicenseThisSession)
			{
				mAddedLicenseThisSession = true;
				SetLicense(GenerateLicense());
			}

			lock (Connection)
			{
				try
				{
					using (DbTransaction trans = Connection.BeginTransaction())
					{
						string cmdString =
							"INSERT INTO [Phrase] ([StemID], [PhraseDefinitionID], [TopicID], [WordIndex], [StartPosition], [EndPosition], [Ranking]) VALUES (@StemID, @PhraseDefinitionID, @TopicID, @WordIndex, @StartPosition, @EndPosition, @Ranking )";
						using (DbCommand cmd = CreateCommand(cmdString))
						{
							AddWithValue(cmd, "StemID", stemid);
							AddWithValue(cmd, "PhraseDefinitionID", phraseDefId);
							AddWithValue(cmd, "TopicID", topic);
							AddWithValue(cmd, "WordIndex", wordIndex);
							AddWithValue(cmd, "StartPosition", start);
							AddWithValue(cmd, "EndPosition", end);
							AddWithValue(cmd, "Ranking", ranking);

							cmd.ExecuteNonQuery();
						}

						trans.Commit();
					}
				}
				catch (Exception ex)
				{
					throw new SearchDatabaseWrapperException(null, ex, "Phrase");
				}

				// Read after the commit while still holding the lock, so it reflects this insert.
				return GetLastIdentity();
			}
		}

		// Returns the last inserted Identity (autonumber)
		private int AddPhrase(DbCommand cmd, int stemid, int phraseDefId, int topic, int wordIndex, int start, int end, int ranking)
		{
			// Reuses a command prepared by SetupAddPhraseCommand and only assigns its parameter
			// values. Without those parameters the indexer throws, and that exception is wrapped.
			// No transaction is opened here; the caller's transaction covers the insert.
			try
			{
				cmd.Parameters["@StemID"].Value = stemid;
				cmd.Parameters["@PhraseDefinitionID"].Value = phraseDefId;
				cmd.Parameters["@TopicID"].Value = topic;
				cmd.Parameters["@WordIndex"].Value = wordIndex;
				cmd.Parameters["@StartPosition"].Value = start;
				cmd.Parameters["@EndPosition"].Value = end;
				cmd.Parameters["@Ranking"].Value = ranking;

				cmd.ExecuteNonQuery();
			}
			catch(Exception ex)
			{
				throw new SearchDatabaseWrapperException(null, ex, "AddPhrase");
			}

			return GetLastIdentity();
		}

		/// <summary>
		/// Creates the seven named parameters with placeholder values so that AddPhrase can later
		/// set them by name. The names must match the INSERT text used by the callers.
		/// </summary>
		private void SetupAddPhraseCommand(DbCommand command)
		{
			AddWithValue(command, "@StemID", string.Empty);
			AddWithValue(command, "@PhraseDefinitionID", string.Empty);
			AddWithValue(command, "@TopicID", string.Empty);
			AddWithValue(command, "@WordIndex", string.Empty);
			AddWithValue(command, "@StartPosition", string.Empty);
			AddWithValue(command, "@EndPosition", string.Empty);
			AddWithValue(command, "@Ranking", string.Empty);
		}

		/// <summary>
		/// Returns null rather than an empty table when the stem is not in the Stem table. Ordering
		/// by PhraseDefinitionID keeps rows for the same phrase text together.
		/// </summary>
		public DataTable LookupPhrases(string stem)
		{
			int stemID = GetStemID(stem);
			if (stemID == -1)
			{
				return null;
			}

			string cmdString =
@"
                    SELECT Text, TopicID, WordIndex, Ranking
                    FROM [Phrase] INNER JOIN [PhraseDefinition] ON [Phrase].PhraseDefinitionID = [PhraseDefinition].ID
                    WHERE StemID = @StemID
                    ORDER BY PhraseDefinitionID
                    ";

			lock (Connection)
			{
				using (DbCommand cmd = CreateCommand(cmdString, mConnection))
				{
					AddWithValue(cmd, "StemID", stemID);
					return cmd.ExecuteDataTable();
				}
			}
		}

		/// <summary>
		/// Because of the inner joins, a phrase row whose stem, definition or file row is missing
		/// is left out.
		/// </summary>
		public DataTable LookupPhrases()
		{
			string cmdString =
				"SELECT p.[ID], [StemID], s.Text as Stem, d.[Text], p.[PhraseDefinitionID], topic.[Path], p.[TopicID], p.[WordIndex], p.[StartPosition], p.[EndPosition], p.[Ranking] " +
				"    FROM [Phrase] AS p " +
				"   INNER JOIN [PhraseDefinition] AS d " +
				"    ON d.ID = p.PhraseDefinitionID " +
				"    INNER JOIN [Stem] AS s " +
				"    ON s.ID = p.StemID " +
				"    INNER JOIN [File] AS topic " +
				"    ON topic.ID = p.TopicID ";

			lock (Connection)
			{
				using (DbCommand cmd = CreateCommand(cmdString, mConnection))
				{
					return cmd.ExecuteDataTable();
				}
			}
		}

		public DataTable LookupPhrases(int startId, int numEntries)
		{
			// The range is half-open. For example, startId 100 and numEntries 50 select IDs 100
			// through 149, and gaps in the IDs make such a page hold fewer rows.
			string rangeSql = string.Format(@"    WHERE p.[ID] >= {0} AND p.[ID] < {1} ", startId, startId + numEntries);
			string cmdString =
				"SELECT p.[ID], [StemID], s.Text as Stem, d.[Text], p.[PhraseDefinitionID], topic.[Path], p.[TopicID], p.[WordIndex], p.[StartPosition], p.[EndPosition], p.[Ranking] " +
				"    FROM [Phrase] AS p " +
				"   INNER JOIN [PhraseDefinition] AS d " +
				"    ON d.ID = p.PhraseDefinitionID " +
				"    INNER JOIN [Stem] AS s " +
				"    ON s.ID = p.StemID " +
				"    INNER JOIN [File] AS topic " +
				"    ON topic.ID = p.TopicID " +
				rangeSql;

			lock (Connection)
			{
				using (DbCommand cmd = CreateCommand(cmdString, mConnection))
				{
					return cmd.ExecuteDataTable();
				}
			}
		}

		public int CountPhrases()
		{
			string cmdString = "SELECT COUNT(1) FROM [Phrase]";

			lock (Connection)
			{
				using (DbCommand cmd = CreateCommand(cmdString, mConnection))
				{
					return Convert.ToInt32(cmd.ExecuteScalar());
				}
			}
		}

		/// <summary>
		/// Files are matched by the full text of the URL, so the same path always returns the same
		/// ID. The title and content length are only used when a new row is created.
		/// </summary>
		public int AcquireFileID(IUrl url, int fileType, int contentLength = -1)
		{
			string path = url.ToString();
			string title = url.Title;

			int fileid = GetFileID(path);
			if (fileid >= 0)
			{
				return fileid;
			}

			return InsertFile(path, fileType, title, contentLength);
		}

		public int InsertFile(string path, int fileType, string title, int contentLength)
		{
			lock (Connection)
			{
				using (DbTransaction trans = Connection.BeginTransaction())
				{
					using (DbCommand cmd = CreateCommand("INSERT INTO [File] ([ID], [FileType], [Path], [Title], [ContentLength]) VALUES (@ID, @FileType, @Path, @Title, @ContentLength)"))
					{
						try
						{
							// The File ID is computed and supplied explicitly rather than left to
							// the table. A null title is stored as an empty string.
							AddWithValue(cmd, "@ID", GetNextIdentity("File", "ID", 0));
							AddWithValue(cmd, "@FileType", fileType);
							AddWithValue(cmd, "@Path", path);
							AddWithValue(cmd, "@Title", title ?? "");
							AddWithValue(cmd, "@ContentLength", contentLength);
							cmd.ExecuteNonQuery();
						}
						catch (Exception ex)
						{
							throw new SearchDatabaseWrapperException(null, ex, "File");
						}
					}

					trans.Commit();
				}

				return GetLastIdentity();
			}
		}

		/// <summary>
		/// Returns a Url built from the first matching row, with its title set, or null when no row
		/// has that ID.
		/// </summary>
		public IUrl GetFile(int id)
		{
			lock (Connection)
			{
				string cmdString = "SELECT Path, Title FROM [File] WHERE [ID] = @ID";
				using (DbCommand cmd = CreateCommand(cmdString))
				{
					try
					{
						AddWithValue(cmd, "@ID", id);
						using (DbDataReader reader = cmd.ExecuteReader())
						{
							DbDataReaderWrapper rdr = new DbDataReaderWrapper(reader);

							while (reader.Read())
							{
								int columnIndex = 0;
								string path = rdr.GetString(columnIndex++);
								string title = rdr.GetString(columnIndex++);
								return new Url(path) { Title = title };
							}
							return null;
						}
					}
					catch (Exception ex)
					{
						throw new SearchDatabaseWrapperException(null, ex, "File");
					}
				}
			}
		}

		/// <summary>
		/// Returns -1 when the path is not present, which AcquireFileID uses to decide whether to
		/// insert.
		/// </summary>
		public int GetFileID(string path)
		{
			lock (Connection)
			{
				string cmdString = "SELECT ID FROM [File] WHERE Path = @Path";
				using (DbCommand cmd = CreateCommand(cmdString))
				{
					try
					{
						AddWithValue(cmd, "@Path", path);
						object val = cmd.ExecuteScalar();
						if (val == null)
						{
							return -1;
						}
						else
						{
							return Convert.ToInt32(val);
						}
					}
					catch (Exception ex)
					{
						throw new SearchDatabaseWrapperException(null, ex, "File");
					}
				}
			}
		}

		/// <summary>
		/// Returns null when no row has the ID.
		/// </summary>
		public string GetFilePath(int id)
		{
			lock (Connection)
			{
				string cmdString = "SELECT Path FROM [File] WHERE [ID] = @ID";
				using (DbCommand cmd = CreateCommand(cmdString))
				{
					try
					{
						AddWithValue(cmd, "@ID", id);
						object val = cmd.ExecuteScalar();
						if (val == null)
						{
							return null;
						}
						else
						{
							return (string)val;
						}
					}
					catch (Exception ex)
					{
						throw new SearchDatabaseWrapperException(null, ex, "File");
					}
				}
			}
		}

		public int GetLastFileID()
		{
			string cmdString = "SELECT MAX(ID) FROM [File]";
			lock (Connection)
			{
				using (DbCommand cmd = CreateCommand(cmdString))
				{
					try
					{
						object val = cmd.ExecuteScalar();
						// MAX over an empty table yields a database null rather than no row, so
						// both cases map to -1.
						if (val == null || val is DBNull)
						{
							return -1;
						}
						else
						{
							return Convert.ToInt32(val);
						}
					}
					catch (Exception ex)
					{
						throw new SearchDatabaseWrapperException(null, ex, "File");
					}
				}
			}
		}

		public DataTable LookupTopics()
		{
			string cmdString =
				"SELECT topic.[ID], topic.[Title], topic.[Path] " +
				"    FROM [File] AS topic";

			lock (Connection)
			{
				using (DbCommand cmd = CreateCommand(cmdString, mConnection))
				{
					return cmd.ExecuteDataTable();
				}
			}
		}

		/// <summary>
		/// An ID with no matching row changes nothing and raises no error.
		/// </summary>
		public void SetFileTitle(int id, string title)
		{
			lock (Connection)
			{
				using (DbTransaction trans = Connection.BeginTransaction())
				{
					using (DbCommand cmd = CreateCommand("UPDATE [File] SET [Title] = @Title WHERE [ID] = @ID"))
					{
						try
						{
							AddWithValue(cmd, "@ID", id);
							AddWithValue(cmd, "@Title", title);
							cmd.ExecuteNonQuery();
						}
						catch (Exception ex)
						{
							throw new SearchDatabaseWrapperException(null, ex, "File");
						}
					}

					trans.Commit();
				}
			}
		}

		/// <summary>
		/// The version this code writes into new databases, in contrast to the one
		/// GetStoredDatabaseVersion reads from an existing file.
		/// </summary>
		public static int DatabaseVersion
		{
			get { return smDatabaseVersion; }
		}

		public bool UseEntryCache
		{
			get { return mUseEntryCache; }
			set { mUseEntryCache = value; }
		}

		/// <summary>
		/// The explicit interface implementation only forwards to the base class check.
		/// </summary>
		bool ISearchDatabase.IsFatalException(Exception ex)
        {
			return base.IsFatalException(ex);
        }

		#endregion

		#region Admin Table Methods

		public int GetAdminRowCount()
		{
			lock (Connection)
			{
				using (DbCommand cmd = CreateCommand("SELECT COUNT(1) FROM [Admin]", Connection))
				{
					return Convert.ToInt32(cmd.ExecuteScalar());
				}
			}
		}

		/// <summary>
		/// Does nothing when exactly one Admin row exists; with no rows it inserts one holding
		/// default values. It runs inside the caller's lock and does not open its own transaction.
		/// </summary>
		protected void InitAdminTable()
		{
			int rows = GetAdminRowCount();
			if (rows == 1)
			{
				return;
			}

			string sql = "INSERT INTO [Admin] " +
				"([License], [DatabaseVersion], [ChangeCount], [PreMerged], " +
				"[HelpSystemBuildTime], [HelpSystemGuid], [SearchType], [NGramSize], [Language]) " +
				"VALUES (@License, @DatabaseVersion, @ChangeCount, @PreMerged, " +
				"@HelpSystemBuildTime, @HelpSystemGuid, @SearchType, @NGramSize, @Language) ";

			lock (Connection)
			{
				try
				{
					using (DbCommand cmd = CreateCommand(sql))
					{
						AddWithValue(cmd, "License", "");
						AddWithValue(cmd, "DatabaseVersion", smDatabaseVersion);
						AddWithValue(cmd, "ChangeCount", 0);
						AddWithValue(cmd, "PreMerged", false);

						// HelpSystemUpdateProperty stuff
						AddWithValue(cmd, "HelpSystemBuildTime", DateTime.Now);
						AddWithValue(cmd, "HelpSystemGuid", Guid.NewGuid());

						// HelpSystem stuff
						AddWithValue(cmd, "SearchType", XmlLanguageManager.SearchType.WordAndStem);
						AddWithValue(cmd, "NGramSize", 0);
						AddWithValue(cmd, "Language", "");

						cmd.ExecuteNonQuery();
					}
				}
				catch (Exception ex)
				{
					throw new SearchDatabaseWrapperException(null, ex, "Admin");
				}
			}
		}

		/// <summary>
		/// Does not create the Admin row. A missing row or a null value gives 0.
		/// </summary>
		public long GetChangeCount()
		{
			lock (Connection)
			{
				using (DbCommand cmd = CreateCommand("SELECT ChangeCount FROM [Admin]", Connection))
				{
					object val = cmd.ExecuteScalar();
					if (val == null || val is DBNull)
					{
						return 0;
					}
					else
					{
						// this is filled in this way, because it *should* be a long
						return (long)val;
					}
				}
			}
		}

		/// <summary>
		/// The count is read before the row is ensured. With no Admin row, for example, the count
		/// is 0, InitAdminTable inserts a row with 0, and the update then stores 1. The UPDATE has
		/// no WHERE clause and applies to every Admin row.
		/// </summary>
		public void IncrementChangeCount()
		{
			lock (Connection)
			{
				long count = GetChangeCount();
				try
				{
					InitAdminTable();
					using (DbCommand cmd = CreateCommand("UPDATE [Admin] SET ChangeCount = @ChangeCount"))
					{
						++count;
						AddWithValue(cmd, "ChangeCount", count);
						cmd.ExecuteNonQuery();
					}
				}
				catch (Exception ex)
				{
					throw new SearchDatabaseWrapperException(null, ex, "Admin");
				}
			}
		}

		public bool GetPreMerged()
		{
			lock (Connection)
			{
				InitAdminTable();
				using (DbCommand cmd = CreateCommand("SELECT PreMerged FROM [Admin]", Connection))
				{
					// Casts the value directly, so a stored value that is not a bool makes this
					// throw.
					return (bool)cmd.ExecuteScalar();
				}
			}
		}

		public void SetPreMerged(bool flag)
		{
			lock (Connection)
			{
				try
				{
					InitAdminTable();
					using (DbCommand cmd = CreateCommand("UPDATE [Admin] SET PreMerged = @PreMerged"))
					{
						AddWithValue(cmd, "PreMerged", flag);
						cmd.ExecuteNonQuery();
					}
				}
				catch (Exception ex)
				{
					throw new SearchDatabaseWrapperException(null, ex, "Admin");
				}
			}
		}

		public string GetLanguage()
		{
			lock (Connection)
			{
				InitAdminTable();
				using (DbCommand cmd = CreateCommand("SELECT Language FROM [Admin]", Connection))
				{
					return (string)cmd.ExecuteScalar();
				}
			}
		}

		/// <summary>
		/// A null language code is stored as an empty string, the same value a newly created row
		/// holds.
		/// </summary>
		public void SetLanguage(string langCode)
		{
			lock (Connection)
			{
				try
				{
					InitAdminTable();
					using (DbCommand cmd = CreateCommand("UPDATE [Admin] SET Language = @Language"))
					{
						if (langCode == null)
						{
							langCode = "";
						}
						AddWithValue(cmd, "Language", langCode);
						cmd.ExecuteNonQuery();
					}
				}
				catch (Exception ex)
				{
					throw new SearchDatabaseWrapperException(null, ex, "Admin");
				}
			}
		}

		/// <summary>
		/// A newly created Admin row holds an empty license, which HasValidLicense treats as
		/// invalid.
		/// </summary>
		public string GetLicense()
		{
			lock (Connection)
			{
				InitAdminTable();
				using (DbCommand cmd = CreateCommand("SELECT License FROM [Admin]", Connection))
				{
					return (string)cmd.ExecuteScalar();
				}
			}
		}

		public void SetLicense(string code)
		{
			lock (Connection)
			{
				try
				{
					InitAdminTable();
					using (DbCommand cmd = CreateCommand("UPDATE [Admin] SET License = @License"))
					{
						if (code == null)
						{
							code = "";
						}
						AddWithValue(cmd, "License", code);
						cmd.ExecuteNonQuery();
					}
				}
				catch (Exception ex)
				{
					throw new SearchDatabaseWrapperException(null, ex, "Admin");
				}
			}
		}

		public int GetNGramSize()
		{
			lock (Connection)
			{
				InitAdminTable();
				using (DbCommand cmd = CreateCommand("SELECT NGramSize FROM [Admin]", Connection))
				{
					return Convert.ToInt32(cmd.ExecuteScalar());
				}
			}
		}

		public void SetNGramSize(int size)
		{
			lock (Connection)
			{
				try
				{
					InitAdminTable();
					using (DbCommand cmd = CreateCommand("UPDATE [Admin] SET NGramSize = @NGramSize"))
					{
						AddWithValue(cmd, "NGramSize", size);
						cmd.ExecuteNonQuery();
					}
				}
				catch (Exception ex)
				{
					throw new SearchDatabaseWrapperException(null, ex, "Admin");
				}
			}
		}

		/// <summary>
		/// Returns -1 when there is no Admin row and, unlike the other getters, does not create
		/// one. Callers can therefore tell a file with no settings from one that has a version.
		/// </summary>
		public int GetStoredDatabaseVersion()
		{
			int rowCount = GetAdminRowCount();
			if (rowCount == 0)
			{
				return -1;
			}

			lock (Connection)
			{
				using (DbCommand cmd = CreateCommand("SELECT DatabaseVersion FROM [Admin]", Connection))
				{
					return Convert.ToInt32(cmd.ExecuteScalar());
				}
			}
		}

		public XmlLanguageManager.SearchType GetSearchType()
		{
			lock (Connection)
			{
				InitAdminTable();
				using (DbCommand cmd = CreateCommand("SELECT SearchType FROM [Admin]", Connection))
				{
					// The stored value is cast straight to the enum. SetSearchType writes it as an
					// int.
					return (XmlLanguageManager.SearchType)cmd.ExecuteScalar();
				}
			}
		}

		public void SetSearchType(XmlLanguageManager.SearchType type)
		{
			lock (Connection)
			{
				try
				{
					InitAdminTable();
					using (DbCommand cmd = CreateCommand("UPDATE [Admin] SET SearchType = @SearchType"))
					{
						AddWithValue(cmd, "SearchType", (int)type);
						cmd.ExecuteNonQuery();
					}
				}
				catch (Exception ex)
				{
					throw new SearchDatabaseWrapperException(null, ex, "Admin");
				}
			}
		}

		#endregion
	}
}
