using TELTATRO.CoreKit;
using TELTATRO.XmlKit;
using System.Xml;
using TELTATRO.HtmlKit;
using TELTATRO.IndexingKit;

namespace TELTATRO.IndexingSqlKit
{
	public class RoboHelpDatabaseImporter : DatabaseImporter
	{
		#region Constructors
		public RoboHelpDatabaseImporter(IUrl db)
			: base(db)
		{
		}
		#endregion

		#region Private Data Members
		UrlList mFTSFiles;
		#endregion

		#region Implementation
		protected override void DoImport()
		{
			IUrl workingFolder = SourceUrl.ToFolder();
			IUrl fileBaseFolder = workingFolder;
			IUrl databaseBaseFolder = workingFolder.AddFolder("whxdata");

			ContentBaseUrl = fileBaseFolder;
			// Remote sources are read from the temp cache, so content is resolved from there
			// instead of beside the source.
			if (!SourceUrl.IsLocalFile)
			{
				ContentBaseUrl = TempCacheFolder;
			}
			string ftsUrl = SourceDocument.DocumentElement.GetAttributeString("fts", null);
			// With no fts attribute there is no search data to read, so nothing is indexed and no
			// output file is written.
			if (string.IsNullOrEmpty(ftsUrl))
			{
				return;
			}

			/* First, import the main TOC.  This page contains pointers
			 * to individual TOC pages. */
			IUrl realFtsUrl = new Url(databaseBaseFolder, ftsUrl);
			realFtsUrl = CacheFile(realFtsUrl);

			XmlDocument ftsTocDoc = new XmlDocument();
			ftsTocDoc.Load(realFtsUrl);

			/* Next, cycle through each TOC page, which will contain
			 * links to individual topic files to import. */
			UrlList filesToImport = new UrlList();
			foreach (XmlNode tocNode in ftsTocDoc.DocumentElement.ChildNodes)
			{
				if (tocNode.Name == "tchunkinfo")
				{
					string itemUrl = tocNode.GetAttributeString("url", null);
					// Chunk files resolve against the whxdata folder, while topic pages resolve
					// against the source folder itself.
					IUrl itemFile = new Url(databaseBaseFolder, itemUrl);
					itemFile = CacheFile(itemFile);

					XmlDocument tocItemDoc = new XmlDocument();
					tocItemDoc.Load(itemFile);

					/* Each individual TOC page contains references
					 * to the individual topic files to import. */
					foreach (XmlNode topicNode in tocItemDoc.DocumentElement.ChildNodes)
					{
						if (topicNode.Name == "topic")
						{
							string topicHrefAttribute =
								topicNode.GetAttributeString("url", null);
							string titleAttribute =
								topicNode.GetAttributeString("name", null);

							Url topicFileUrl = new Url(fileBaseFolder, topicHrefAttribute);
							// The title is set before caching so that ToUrl on the cached result
							// can carry it into the index.
							topicFileUrl.Title = titleAttribute;
							topicFileUrl = CacheFile(topicFileUrl).ToUrl();
							filesToImport.Add(topicFileUrl);
						}
					}
				}
			}

			/* Now import the topic files. */
			foreach (IUrl localPath in filesToImport)
			{
				// Without a local-to-remote map, the indexed source URL is the cached path itself;
				// once the map holds entries, every cached topic must have one or the lookup
				// fails.
				IUrl remotePath = localPath;
				if (LocalToRemoteFileMap.Count > 0)
				{
					remotePath = LocalToRemoteFileMap[localPath];
				}

				HtmlDocument doc = new HtmlDocument();
				doc.Load(localPath);
				FileIndexer indexer = new HtmlFileIndexer(doc);
				indexer.BaseFolder = fileBaseFolder;
				indexer.Database = Database;
				indexer.SourceUrl = remotePath;
				indexer.IndexFile();
			}

			/* Finally, write the output file that points to the SDF file. */
			XmlDocument sdfDoc = new XmlDocument();
			sdfDoc.InnerXml = @"<MadCapHelpSystem/>";
			// The database path is stored relative to the output file's folder, so the pair can be
			// moved together.
			sdfDoc.DocumentElement.SetAttribute("SearchDatabase", SdfUrl.ToRelative(OutputUrl.ToFolder()));
			sdfDoc.Save(OutputUrl);
		}
		#endregion
	}
}
