/*
 * Keeps locations as text with '/' separators and hands them around as IUrl. Every constructor
 * passes its input through Parse, which expands the app:, resources: and file: prefixes and then
 * calls Normalize; as a result, '\\' separators and '.' or '..' segments are folded before urls
 * are compared or hashed. The path-building methods return new Url objects and never change mText.
 * Local urls map to the file system through Path.GetFullPath, while http urls are only probed with
 * a HEAD request.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace TELTATRO.CoreKit
{
    public enum UrlParseOptions
    {
        Default
    }

    public interface IUrl
    {
        object Tag { get; set; }
        string Title { get; set; }
        string Name { get; }
        string NameWithoutExtension { get; }
        string Extension { get; }
        string Host { get; }
        bool IsLocalFile { get; }

        IUrl ToFolder();
        IUrl AddFolder(string name);
        IUrl AddFile(string name);
        IUrl AddFile(string name, string extension);
        IUrl ToExtension(string extension);
        IUrl ToRelative(IUrl folder);
        IUrl ToRootFrom(IUrl folder);
        string ToFileSystemPath();
        bool DoesFileExist();
        bool DoesDirectoryExist();
    }

    public class UrlList : List<IUrl>
    {
    }

    /// <summary>
    /// An http(s) url, a local path, or a relative path, kept as text with '/' separators; a
    /// folder ends with '/'. "app:NAME" names a file beside this assembly and "resources:PATH" one
    /// under the Resources folder beside it; "file:" urls become local paths.
    /// </summary>
    public class Url : IUrl
    {
        /// <summary>
        /// Set once in a constructor, always after Normalize, so it never holds '\\' or '.'
        /// segments; Equals, GetHashCode and ToString all read it.
        /// </summary>
        private readonly string mText;

        public object Tag { get; set; }
        public string Title { get; set; }

        public Url(string url)
        {
            mText = Parse(url);
        }

        /// <summary>
        /// The options and kind are accepted but play no part in parsing.
        /// </summary>
        public Url(string url, UrlParseOptions options, UriKind kind) :
            this(url)
        {
        }

        /// <summary>
        /// Copies Title and Tag as well, which the string constructor alone would drop.
        /// </summary>
        public Url(IUrl url) :
            this(url.ToString())
        {
            Title = url.Title;
            Tag = url.Tag;
        }

        public Url(IUrl folder, IUrl relative) :
            this(folder, relative.ToString())
        {
        }

        /// <summary>
        /// An absolute second argument stays as it is; a relative one is resolved against folder,
        /// and a missing one gives the folder.
        /// </summary>
        public Url(IUrl folder, string relative)
        {
            // A null relative part becomes empty, which yields the folder itself; folder "C:/Help"
            // with "../Out/x.db" joins to "C:/Help/../Out/x.db" and normalizes to "C:/Out/x.db".
            string url = Parse(relative ?? "");
            mText = IsAbsolute(url) ? url : Normalize(WithSlash(folder.ToString()) + url);
        }

        public static IUrl CompanyUserLocalApplicationDataPath
        {
            // A new Url is built on every read.
            get { return new Url(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)).AddFolder("TELTATRO"); }
        }

        public static Url GenerateTemporary(string extension)
        {
            // The 32 hex digits of a new GUID make the name unique; no file is created.
            return new Url(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + "." + extension));
        }

        public string Name
        {
            get
            {
                // The trailing '/' is trimmed so a folder gives its own name: "a/b/" gives "b",
                // and text with no '/' is returned whole, since LastIndexOf gives -1.
                string text = mText.TrimEnd('/');
                return text.Substring(text.LastIndexOf('/') + 1);
            }
        }

        public string NameWithoutExtension => Path.GetFileNameWithoutExtension(Name);

        /// <summary>
        /// Only the last extension counts: "x.tar.gz" gives "gz", and a name without a dot gives an
        /// empty string.
        /// </summary>
        public string Extension => Path.GetExtension(Name).TrimStart('.');

        public string Host => IsLocalFile ? "" : new Uri(mText).Host;

        /// <summary>
        /// Relative paths count as local too, so anything that is not http(s) goes to the file
        /// system.
        /// </summary>
        public bool IsLocalFile => !IsHttp(mText);

        public IUrl ToFolder()
        {
            // Keeps everything up to and including the last '/': "a/b/c.htm" gives "a/b/", a
            // folder url "a/b/" gives itself, and text without '/' gives an empty url.
            return new Url(mText.Substring(0, mText.LastIndexOf('/') + 1));
        }

        public IUrl AddFolder(string name)
        {
            // WithSlash keeps the joint to one '/': "a/b" with "c" gives "a/b/c/".
            return new Url(WithSlash(mText) + name + "/");
        }

        public IUrl AddFile(string name)
        {
            return new Url(WithSlash(mText) + name);
        }

        public IUrl AddFile(string name, string extension)
        {
            return AddFile(name + "." + extension);
        }

        /// <summary>
        /// Replaces the last extension only: "Search.s3db" with "mcsdb.gif" gives "Search.mcsdb.gif".
        /// </summary>
        public IUrl ToExtension(string extension)
        {
            return ToFolder().AddFile(NameWithoutExtension, extension);
        }

        public IUrl ToRelative(IUrl folder)
        {
            // Splitting a folder that ends in '/' leaves an empty last element, which is why both
            // loops stop at Length - 1. For example, folder "C:/Help/Content/" and url
            // "C:/Help/Images/a.png" share 2 parts, giving "../Images/a.png".
            string[] from = WithSlash(folder.ToString()).Split('/');
            string[] to = mText.Split('/');
            int common = 0;
            // The comparison is ordinal and case-sensitive, so paths that differ only in case
            // count as different folders.
            while (common < from.Length - 1 && common < to.Length - 1 && from[common] == to[common])
                common++;

            string ups = "";
            for (int i = common; i < from.Length - 1; i++)
                ups += "../";
            // Joins the segments of this url that come after the common folders.
            return new Url(ups + string.Join("/", to, common, to.Length - common));
        }

        public IUrl ToRootFrom(IUrl folder)
        {
            // Resolves this url against folder; Title is carried over, while Tag is not, because
            // the two-url constructor goes through text.
            return new Url(folder, this) { Title = Title };
        }

        public string ToFileSystemPath()
        {
            // Relative urls resolve against the process's current folder at the moment of the
            // call.
            return Path.GetFullPath(mText);
        }

        public bool DoesFileExist()
        {
            if (IsLocalFile)
                return File.Exists(ToFileSystemPath());

            // For http, only a 200 answer to the HEAD request counts as existing; a WebException,
            // such as one raised for a 404, gives false.
            WebRequest request = WebRequest.Create(mText);
            request.Method = "HEAD";
            try
            {
                using (var response = (HttpWebResponse)request.GetResponse())
                    return response.StatusCode == HttpStatusCode.OK;
            }
            catch (WebException)
            {
                return false;
            }
        }

        public bool DoesDirectoryExist()
        {
            // Always false for http urls.
            return IsLocalFile && Directory.Exists(ToFileSystemPath());
        }

        public override string ToString()
        {
            return mText;
        }

        public override bool Equals(object obj)
        {
            // Ordinal and case-sensitive, against any IUrl's text, which keeps it consistent with
            // GetHashCode.
            return obj is IUrl && string.Equals(mText, obj.ToString(), StringComparison.Ordinal);
        }

        /// <summary>
        /// Computed from the text alone, so it is the same from run to run: cache folder names
        /// hold it.
        /// </summary>
        public override int GetHashCode()
        {
            int hash = 17;
            foreach (char c in mText)
                hash = unchecked(hash * 31 + c);
            return hash;
        }

        private static string AssemblyFolder
        {
            // CodeBase is a file: URI; LocalPath turns it into a folder path.
            get { return Path.GetDirectoryName(new Uri(typeof(Url).Assembly.CodeBase).LocalPath); }
        }

        private static string Parse(string url)
        {
            // The app: and resources: prefixes match case-sensitively, whereas file: matches in
            // any case and is unescaped by Uri.LocalPath.
            if (url.StartsWith("app:", StringComparison.Ordinal))
                url = Path.Combine(AssemblyFolder, url.Substring("app:".Length));
            else if (url.StartsWith("resources:", StringComparison.Ordinal))
                url = Path.Combine(AssemblyFolder, "Resources", url.Substring("resources:".Length));
            else if (url.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
                url = new Uri(url).LocalPath;

            return Normalize(url);
        }

        private static bool IsHttp(string url)
        {
            return url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                url.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsAbsolute(string url)
        {
            return IsHttp(url) || Path.IsPathRooted(url);
        }

        private static string WithSlash(string url)
        {
            // Empty text stays empty, so joining onto it does not add a leading '/'.
            return url.Length == 0 || url.EndsWith("/") ? url : url + "/";
        }

        /// <summary>
        /// Folds "." and "name/.." segments, so a relative path that climbs out of its folder shows
        /// where it lands; an http url's host stays.
        /// </summary>
        private static string Normalize(string url)
        {
            var parts = new List<string>();
            int first = IsHttp(url) ? 3 : 0;
            foreach (string part in url.Replace('\\', '/').Split('/'))
            {
                int last = parts.Count - 1;
                if (part == ".")
                    continue;
                // A ".." is kept when there is nothing to fold: "a/../../b" becomes "../b", and a
                // root's empty segment is never removed.
                if (part == ".." && last >= first && parts[last] != ".." && parts[last] != "")
                    parts.RemoveAt(last);
                else
                    parts.Add(part);
            }
            return string.Join("/", parts);
        }
    }
}
