/*
 * Serves test files over HTTP. The constructor picks an unused loopback port, registers it with
 * HttpListener and starts a background thread running Serve. Serve takes one request at a time,
 * maps the URL path to a file under the folder, and answers 404 or the file's bytes. A HEAD
 * request gets only the length. Dispose closes the listener, which makes the waiting GetContext
 * throw and ends the thread.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using TELTATRO.CoreKit;

namespace TELTATRO.IndexingSqlKit.Tests
{
    /// <summary>
    /// Serves a folder's files over http on 127.0.0.1, answering GET and HEAD, 404 when missing.
    /// </summary>
    internal sealed class FolderServer : IDisposable
    {
        private readonly HttpListener mListener = new HttpListener();
        private readonly string mFolder;

        public IUrl Root { get; }

        public FolderServer(IUrl folder)
        {
            mFolder = folder.ToFileSystemPath();
            // Binding to port 0 lets the OS choose a free port, which is read back from
            // LocalEndpoint. The probe is then stopped so HttpListener can register that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string prefix = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();

            mListener.Prefixes.Add(prefix);
            mListener.Start();
            Root = new Url(prefix);
            // A background thread does not keep the test process alive after the tests finish.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = mListener.GetContext();
                }
                catch (Exception ex) when (ex is HttpListenerException || ex is ObjectDisposedException || ex is InvalidOperationException)
                {
                    // These exceptions come from GetContext once Dispose has closed the listener,
                    // so returning ends the serving thread.
                    return;
                }

                // The leading slash is trimmed so Path.Combine appends the path under the folder
                // instead of treating it as rooted. For example, /Content/Install.htm becomes
                // Content\Install.htm, and escapes such as %20 are decoded first.
                string path = Path.Combine(mFolder, Uri.UnescapeDataString(context.Request.Url.AbsolutePath.TrimStart('/')));
                using (HttpListenerResponse response = context.Response)
                {
                    // A kept connection that the listener has dropped fails the client's next request.
                    response.KeepAlive = false;
                    if (!File.Exists(path))
                    {
                        response.StatusCode = 404;
                        // The continue leaves the using block, which disposes the response and
                        // sends the 404 with no body.
                        continue;
                    }

                    byte[] body = File.ReadAllBytes(path);
                    response.ContentLength64 = body.Length;
                    // HEAD still reports ContentLength64 but writes no body.
                    if (context.Request.HttpMethod != "HEAD")
                        response.OutputStream.Write(body, 0, body.Length);
                }
            }
        }

        public void Dispose()
        {
            mListener.Close();
        }
    }
}
