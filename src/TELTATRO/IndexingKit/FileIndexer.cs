using TELTATRO.CoreKit;

namespace TELTATRO.IndexingKit
{
    public class FileIndexer
    {
        /// <summary>
        /// Common words that a search passes over.
        /// </summary>
        public static StringList SharedStopWords { get; } = new StringList
        {
            "a", "an", "and", "are", "as", "at", "be", "by", "for", "from", "in", "is", "it",
            "of", "on", "or", "that", "the", "this", "to", "was", "with"
        };

        /// <summary>
        /// One rating for two hits of the same word: they add up.
        /// </summary>
        public static int CombineRelevancy(int a, int b)
        {
            return a + b;
        }
    }
}
