/*
 * Performs file operations on IUrl locations through one shared instance: copying a file, either
 * locally or by http download, deleting files and folders, and checking existence. The Try
 * variants turn an IOException into false.
 */
using System.IO;
using System.Net;

namespace TELTATRO.CoreKit
{
    public class FileSystem
    {
        public static FileSystem Shared { get; } = new FileSystem();

        /// <summary>
        /// Makes the target folder first; an http source is downloaded.
        /// </summary>
        public void CopyFile(IUrl from, IUrl to)
        {
            string target = to.ToFileSystemPath();
            // The target folder is created first so that the copy or download has somewhere to
            // write; an existing folder is left as it is.
            Directory.CreateDirectory(Path.GetDirectoryName(target));

            if (from.IsLocalFile)
            {
                File.Copy(from.ToFileSystemPath(), target, true);
                return;
            }

            // Any url that is not local is http here, because Url.IsLocalFile counts everything
            // else as local.
            using (var client = new WebClient())
                client.DownloadFile(from.ToString(), target);
        }

        public void DeleteFile(IUrl url)
        {
            File.Delete(url.ToFileSystemPath());
        }

        public void DeleteFolder(IUrl url)
        {
            // Recursive, so the folder's whole contents go with it.
            Directory.Delete(url.ToFileSystemPath(), true);
        }

        public bool DoesFileExist(IUrl url)
        {
            return url.DoesFileExist();
        }

        public bool TryDeleteFile(IUrl url)
        {
            try
            {
                DeleteFile(url);
                return true;
            }
            catch (IOException)
            {
                // Only IOException becomes false; other exceptions still propagate, and
                // File.Delete on a missing file does not throw, so that case returns true.
                return false;
            }
        }

        public bool TryAppendToFile(string text, IUrl url)
        {
            try
            {
                File.AppendAllText(url.ToFileSystemPath(), text);
                return true;
            }
            catch (IOException)
            {
                // As with TryDeleteFile, only IOException is turned into false.
                return false;
            }
        }
    }
}
