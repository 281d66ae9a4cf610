/*
 * Checks the Url behaviour that the importers rely on. This covers swapping extensions, making
 * paths relative, resolving relative and rooted references, reading the host, and rooting a topic
 * URL while keeping its title. It also checks that a bundled resource exists and that equality and
 * hash codes hold across different ways of building the same path.
 */
using System.IO;
using TELTATRO.CoreKit;
using Xunit;

namespace TELTATRO.IndexingSqlKit.Tests
{
    public class UrlTests
    {
        [Fact]
        public void UrlsResolveRelativePathsAndSwapExtensions()
        {
            IUrl sdf = new Url("/cache/key/Data/Search.mcsdbf/Search.s3db");
            // Only the last extension is replaced, so "s3db" becomes "mcsdb.gif" and the ".mcsdbf"
            // folder stays unchanged.
            Assert.Equal("/cache/key/Data/Search.mcsdbf/Search.mcsdb.gif", sdf.ToExtension("mcsdb.gif").ToString());
            Assert.Equal("Data/Search.mcsdbf/Search.s3db", sdf.ToRelative(new Url("/cache/key/Help.xml").ToFolder()).ToString());
            // From /cache/key/Other/ the path must first go up one level, which gives the leading
            // "../".
            Assert.Equal("../Data/Search.mcsdbf/Search.s3db", sdf.ToRelative(new Url("/cache/key/Other/")).ToString());

            Assert.Equal("/cache/x.xml", new Url(new Url("/cache/key/"), "../x.xml").ToString());
            // A rooted reference replaces the base path instead of being appended to it.
            Assert.Equal("/elsewhere/x.xml", new Url(new Url("/cache/key/"), "/elsewhere/x.xml").ToString());
            // On an http URL, a "../" that climbs above the root is kept as "/../x.xml" instead of
            // being dropped.
            Assert.Equal("http://127.0.0.1:1/../x.xml", new Url(new Url("http://127.0.0.1:1/a/"), "../../x.xml").ToString());
            Assert.Equal("127.0.0.1", new Url("http://127.0.0.1:1/a/Help.xml").Host);

            IUrl topic = new Url("Content/Install.htm") { Title = "Install" }.ToRootFrom(new Url("http://h/help/"));
            Assert.Equal(("http://h/help/Content/Install.htm", "Install"), (topic.ToString(), topic.Title));

            Assert.True(new Url("resources:Databases/Search.mcsdbf/Search.s3db").DoesFileExist());
            // The same path built two ways gives the same hash code, and the Path.Combine form
            // compares equal.
            Assert.Equal(new Url("/a/b.xml").GetHashCode(), new Url(new Url("/a/"), "b.xml").GetHashCode());
            Assert.Equal(new Url("/a/b.xml"), new Url(Path.Combine("/a", "b.xml")));
        }
    }
}
