using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using TELTATRO.CoreKit;
using TELTATRO.IndexingSqlKit;
using TELTATRO.XmlKit;

namespace TELTATRO.IndexingBaseKit
{
    /// <summary>
    /// A help system's search index. The index file lists the topics, whose ids are their places
    /// in that list, and its chunk files, which hold each stem's phrases and their hits:
    /// <code>
    /// &lt;SearchIndex PreMerged="false" NGramSize="0" SearchType="WordAndStem" chunkfiles="Chunk1.xml,Chunk2.xml"&gt;
    ///   &lt;Topic Url="Content/Welcome.htm" Title="Welcome" /&gt;
    /// &lt;/SearchIndex&gt;
    /// &lt;Chunk&gt;
    ///   &lt;Stem Text="instal"&gt;
    ///     &lt;Phrase Text="installing"&gt;
    ///       &lt;Entry TopicId="0" WordIndex="4" StartPosition="20" EndPosition="30" Rating="3" /&gt;
    /// </code>
    /// </summary>
    public class IndexDatabase : Controller
    {
        private IUrl mUrl;
        private XmlDocument mDocument;

        public bool PreMerged { get; private set; }
        public int NGramSize { get; private set; }
        public XmlLanguageManager.SearchType SearchType { get; private set; }

        /// <summary>
        /// Topic urls with their titles, relative to the help system's folder.
        /// </summary>
        public UrlList SourceFiles { get; } = new UrlList();

        /// <summary>
        /// The stems by their text.
        /// </summary>
        public Dictionary<string, IndexStem> Database { get; } = new Dictionary<string, IndexStem>();

        public IndexDatabase() :
            base(new ExecContext())
        {
        }

        public static ISearchDatabaseImporter CreateSqlDatabaseImporter(IUrl url)
        {
            return DatabaseImporter.Create(url);
        }

        public void Load(IUrl url)
        {
            mUrl = url;
            mDocument = new XmlDocument();
            XmlDocumentWrapper.Load(mDocument, url);

            XmlNode root = mDocument.DocumentElement;
            PreMerged = XmlConvert.ToBoolean(XmlNodeWrapper.GetAttributeString(root, "PreMerged", "false"));
            NGramSize = GetInt(root, "NGramSize");
            SearchType = (XmlLanguageManager.SearchType)System.Enum.Parse(typeof(XmlLanguageManager.SearchType),
                XmlNodeWrapper.GetAttributeString(root, "SearchType", "WordAndStem"));

            foreach (XmlNode topic in root.SelectNodes("Topic"))
            {
                SourceFiles.Add(new Url(XmlNodeWrapper.GetAttributeString(topic, "Url"))
                {
                    Title = XmlNodeWrapper.GetAttributeString(topic, "Title")
                });
            }
        }

        /// <summary>
        /// Reads the chunk files that the loaded index lists, relative to the index file.
        /// </summary>
        public void LoadChunks()
        {
            foreach (IUrl chunkUrl in XmlNodeWrapper.GetUrlList(mDocument.DocumentElement, "chunkfiles", mUrl.ToFolder()))
            {
                ExecContext.ThrowOnAborted();

                var chunk = new XmlDocument();
                XmlDocumentWrapper.Load(chunk, chunkUrl);
                foreach (XmlNode stemNode in chunk.DocumentElement.SelectNodes("Stem"))
                {
                    string stemText = XmlNodeWrapper.GetAttributeString(stemNode, "Text");
                    IndexStem stem;
                    if (!Database.TryGetValue(stemText, out stem))
                        Database[stemText] = stem = new IndexStem { Stem = stemText };

                    foreach (XmlNode phraseNode in stemNode.SelectNodes("Phrase"))
                        LoadPhrase(stem, phraseNode);
                }
            }
        }

        private static void LoadPhrase(IndexStem stem, XmlNode phraseNode)
        {
            string phraseText = XmlNodeWrapper.GetAttributeString(phraseNode, "Text");
            IndexPhrase phrase;
            if (!stem.Phrases.TryGetValue(phraseText, out phrase))
                stem.Phrases[phraseText] = phrase = new IndexPhrase { Phrase = phraseText };

            foreach (XmlNode entryNode in phraseNode.SelectNodes("Entry"))
            {
                phrase.Entries.Add(new IndexEntry
                {
                    Stem = stem.Stem,
                    Phrase = phraseText,
                    TopicId = GetInt(entryNode, "TopicId"),
                    WordIndex = GetInt(entryNode, "WordIndex"),
                    StartPosition = GetInt(entryNode, "StartPosition"),
                    EndPosition = GetInt(entryNode, "EndPosition"),
                    Rating = GetInt(entryNode, "Rating")
                });
            }
        }

        private static int GetInt(XmlNode node, string name)
        {
            return int.Parse(XmlNodeWrapper.GetAttributeString(node, name, "0"), CultureInfo.InvariantCulture);
        }
    }

    public class IndexStem
    {
        public string Stem { get; set; }
        public Dictionary<string, IndexPhrase> Phrases { get; } = new Dictionary<string, IndexPhrase>();
    }

    public class IndexPhrase
    {
        public string Phrase { get; set; }
        public List<IndexEntry> Entries { get; } = new List<IndexEntry>();
    }

    /// <summary>
    /// One hit of a phrase in a topic.
    /// </summary>
    public class IndexEntry
    {
        public string Phrase { get; set; }
        public string Stem { get; set; }
        public int TopicId { get; set; }
        public int WordIndex { get; set; }
        public int StartPosition { get; set; }
        public int EndPosition { get; set; }
        public int Rating { get; set; }
    }
}
