/*
 * Provides localized string lookup. Strings forwards each Get overload to its StringManager base,
 * passing typeof(Strings) along with the id and string.
 */
using TELTATRO.CoreKit;

namespace TELTATRO.IndexingSqlKit
{
    public class Resources
    {
        public Resources()
        {
        }
    }

    abstract class Strings : StringManager
    {
        public static string Get(int id, string s)
        { return Get(typeof(Strings), id, s); }

        /// <summary>
        /// This overload also passes a language list ahead of the type.
        /// </summary>
        public static string Get(StringList langs, int id, string s)
        { return Get(langs, typeof(Strings), id, s); }

        public static string GetSL(int id, string s)
        { return GetSL(typeof(Strings), id, s); }
    }
}
