/*
 * Pairs an index entry with two integer identifiers, a phrase definition and a stem.
 */
using TELTATRO.IndexingBaseKit;

namespace TELTATRO.IndexingSqlKit
{
    public class PhraseEntry
    {
        public IndexEntry Entry { get; set; }
        public int PhraseDefinitionID { get; set; }
        public int StemID { get; set; }
    }
}
