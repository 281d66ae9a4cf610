/*
 * Reads and writes XML attributes with defaults and invariant-culture text, so that values written
 * here read back the same on any machine. Getters return a default for a missing attribute.
 * Setters cast the node to XmlElement and convert ints, dates and urls to text first. GetUrlList
 * resolves a comma separated attribute against a folder.
 */
using System;
using System.Globalization;
using System.Xml;
using TELTATRO.CoreKit;

namespace TELTATRO.XmlKit
{
    public static class XmlNodeWrapper
    {
        public static string GetAttributeString(XmlNode node, string name)
        {
            return GetAttributeString(node, name, null);
        }

        public static string GetAttributeString(XmlNode node, string name, string defaultValue)
        {
            // The node must be an element, because other node kinds have null Attributes.
            XmlAttribute attribute = node.Attributes[name];
            // An attribute that is present but empty returns an empty string, not the default.
            return attribute == null ? defaultValue : attribute.Value;
        }

        /// <summary>
        /// A missing or unreadable value gives defaultValue.
        /// </summary>
        public static DateTime GetAttributeDateTime(XmlNode node, string name, DateTime defaultValue)
        {
            DateTime value;
            string text = GetAttributeString(node, name);
            // RoundtripKind keeps a trailing "Z" as UTC and an offset as local time, matching what
            // the "o" format wrote.
            if (text == null || !DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out value))
                return defaultValue;
            return value;
        }

        /// <summary>
        /// A node that is not an XmlElement makes the cast throw InvalidCastException.
        /// </summary>
        public static void SetAttribute(XmlNode node, string name, string value)
        {
            ((XmlElement)node).SetAttribute(name, value);
        }

        public static void SetAttribute(XmlNode node, string name, int value)
        {
            // The invariant culture writes -5 as "-5" whatever the machine's culture.
            SetAttribute(node, name, value.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Written to the tick with its kind, so GetAttributeDateTime reads back the same value.
        /// </summary>
        public static void SetAttribute(XmlNode node, string name, DateTime value)
        {
            SetAttribute(node, name, value.ToString("o", CultureInfo.InvariantCulture));
        }

        public static void SetAttribute(XmlNode node, string name, IUrl value)
        {
            SetAttribute(node, name, value.ToString());
        }

        /// <summary>
        /// Writes url relative to folder.
        /// </summary>
        public static void SetAttribute(XmlNode node, string name, IUrl folder, IUrl url)
        {
            // Folder "C:/Help/" and url "C:/Help/Content/Welcome.htm" write "Content/Welcome.htm".
            SetAttribute(node, name, url.ToRelative(folder));
        }

        public static XmlNode LookupChild(XmlNode node, string name)
        {
            // Returns the first child element with that name, or null when there is none.
            return node[name];
        }

        /// <summary>
        /// Reads a comma separated list of urls, each resolved against folder.
        /// </summary>
        public static UrlList GetUrlList(XmlNode node, string name, IUrl folder)
        {
            var urls = new UrlList();
            // A missing attribute gives an empty list; "Chunk1.xml, Chunk2.xml" under folder
            // "C:/Help/Data/" gives two urls in that folder, and a blank item between commas trims
            // to empty and resolves to the folder itself.
            foreach (string url in GetAttributeString(node, name, "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                urls.Add(new Url(folder, url.Trim()));
            return urls;
        }
    }
}
