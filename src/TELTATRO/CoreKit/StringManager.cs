using System;
using System.Collections.Generic;

namespace TELTATRO.CoreKit
{
    public class StringList : List<string>
    {
    }

    /// <summary>
    /// Looks up a type's strings by id; no string table ships, so each lookup gives its default
    /// text.
    /// </summary>
    public abstract class StringManager
    {
        public static string Get(Type type, int id, string s)
        {
            return s;
        }

        public static string Get(StringList langs, Type type, int id, string s)
        {
            return s;
        }

        public static string GetSL(Type type, int id, string s)
        {
            return s;
        }
    }
}
