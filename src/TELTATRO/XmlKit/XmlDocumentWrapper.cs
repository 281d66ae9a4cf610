/*
 * Loads and saves XmlDocuments at IUrl locations; Save creates the target folder first, so writing
 * into a new output folder needs no separate step.
 */
using System.IO;
using System.Xml;
using TELTATRO.CoreKit;

namespace TELTATRO.XmlKit
{
    public static class XmlDocumentWrapper
    {
        /// <summary>
        /// Reads a local file, or fetches an http url.
        /// </summary>
        public static void Load(XmlDocument doc, IUrl url)
        {
            doc.Load(url.IsLocalFile ? url.ToFileSystemPath() : url.ToString());
        }

        public static void Save(XmlDocument doc, IUrl url)
        {
            string path = url.ToFileSystemPath();
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            doc.Save(path);
        }
    }
}
