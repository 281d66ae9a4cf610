/*
 * Holds SearchType, whose only value, WordAndStem, is what index files are parsed into.
 */
namespace TELTATRO.XmlKit
{
    public static class XmlLanguageManager
    {
        public enum SearchType
        {
            WordAndStem
        }
    }
}
