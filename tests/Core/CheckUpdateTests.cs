/*
 * Tests update discovery against a local TestServer. The constructor publishes a versions list and
 * one update.xml for each version. Each test points CheckUpdate's static base path at the server,
 * and Dispose sets it back to PATH_SERVER. The fixture expects each version's update.xml in a
 * folder named after the version, or in the folder given by its path element when there is one.
 * The tests cover choosing the newest version whose tags fit, the null result when nothing is
 * newer, building a download URL from a relative file name, logging a broken list, and joining
 * URIs.
 */
using System;
using Alnotor.Infrastructure;
using Xunit;

namespace Alnotor.Tests.Core
{
    public class CheckUpdateTests : IDisposable
    {
        private readonly TestServer _server = new TestServer();

        public CheckUpdateTests()
        {
            _server.Files["/Retail/versions.xml"] =
                "<update><versions>" +
                "<version><name>1.1.0</name></version>" +
                "<version><name>1.2.0</name><path>v120</path></version>" +
                "<version><name>1.3.0</name></version>" +
                "</versions></update>";
            // The Update arguments are version, tags, fromdownloads and file. 1.1.0 is tagged
            // retail, 1.2.0 is tagged retail;stable and has an absolute file URL, and 1.3.0 is
            // tagged beta only, so a retail client must skip 1.3.0.
            _server.Files["/Retail/1.1.0/update.xml"] = Update("1.1.0", "retail", "true", "Retail-1.1.0.msi");
            _server.Files["/Retail/v120/update.xml"] = Update("1.2.0", "retail;stable", "false", "http://127.0.0.1/Retail-1.2.0.msi");
            _server.Files["/Retail/1.3.0/update.xml"] = Update("1.3.0", "beta", "true", "Retail-1.3.0.msi");
        }

        /// <summary>
        /// Builds an update.xml body. The date is written day first, which the ReleaseDate
        /// assertion relies on, and fromDownloads is passed as the literal text true or false.
        /// </summary>
        private static string Update(string version, string tags, string fromDownloads, string file)
        {
            return "<update><version>" + version + "</version><file>" + file + "</file>" +
                   "<date>01.02.2026 10:30:00</date><fromdownloads>" + fromDownloads + "</fromdownloads>" +
                   "<description>Changes of " + version + "</description><updateTags>" + tags + "</updateTags></update>";
        }

        public void Dispose()
        {
            // Restores the static base path because CheckUpdate keeps it from one test to the
            // next.
            CheckUpdate.UpdatesBasePath = CheckUpdate.PATH_SERVER;
            _server.Dispose();
        }

        [Fact]
        public void IsUpdateAvailableFullInfo_ReturnsTheNewestVersionWhoseTagsMatch()
        {
            CheckUpdate.UpdatesBasePath = _server.BaseUrl;

            // From 1.0.0 with the local tag retail, 1.3.0 is skipped for its beta tag. That leaves
            // 1.2.0 as the newest match, and its absolute file URL is returned unchanged.
            var found = CheckUpdate.IsUpdateAvailableFullInfo("Retail", new Version(1, 0, 0), "Retail", "retail");

            Assert.Equal(new Version(1, 2, 0), found.Version);
            Assert.Equal("http://127.0.0.1/Retail-1.2.0.msi", found.FilePath);
            Assert.Equal(new DateTime(2026, 2, 1, 10, 30, 0), found.ReleaseDate);
            // The description starts with the found version and its own notes. It also carries the
            // notes of 1.1.0, which lies between the current version and the found one.
            Assert.StartsWith("1.2.0\r\nChanges of 1.2.0", found.Description);
            Assert.Contains("Changes of 1.1.0", found.Description);
            Assert.Equal("retail;stable", found.UpdateTags);
        }

        [Fact]
        public void IsUpdateAvailableFullInfo_ReturnsNullWhenTheCurrentVersionIsNewest()
        {
            CheckUpdate.UpdatesBasePath = _server.BaseUrl;

            // The current version equals the newest one listed, so nothing is newer and the result
            // is null.
            Assert.Null(CheckUpdate.IsUpdateAvailableFullInfo("Retail", new Version(1, 3, 0), "Retail"));
        }

        [Fact]
        public void IsUpdateAvailableFullInfo_WithoutTags_TakesTheNewestAndItsDownloadsPathOverHttps()
        {
            CheckUpdate.UpdatesBasePath = _server.BaseUrl;

            // With no local tags there is no tag filter, so the beta 1.3.0 wins. Its relative file
            // name, with fromdownloads true, becomes a URL under the downloads folder of the
            // built-in server rather than the test server.
            var found = CheckUpdate.IsUpdateAvailableFullInfo("Retail", new Version(1, 0, 0), "Retail");

            Assert.Equal(new Version(1, 3, 0), found.Version);
            Assert.Equal("https://vendor-updates.example/downloads/Retail-1.3.0.msi", found.FilePath);
            Assert.StartsWith("https://", CheckUpdate.PATH_SERVER);
        }

        [Fact]
        public void CheckTags_EveryLocalTagMustBeAmongTheUpdatesTags()
        {
            CheckUpdate.UpdatesBasePath = _server.BaseUrl;

            // Local tags are a semicolon list, and every one of them must appear among the
            // update's tags, in any order. So stable;retail fits retail;stable, while retail;other
            // fails on other and no version matches.
            Assert.Equal(new Version(1, 2, 0), CheckUpdate.IsUpdateAvailableFullInfo("Retail", new Version(1, 0, 0), "Retail", "stable;retail").Version);
            Assert.Null(CheckUpdate.IsUpdateAvailableFullInfo("Retail", new Version(1, 0, 0), "Retail", "retail;other"));
        }

        [Fact]
        public void IsUpdateAvailableFullInfo_LogsAMalformedVersionsFile()
        {
            // The unclosed root makes XML parsing throw. The call returns null and writes the
            // exception to Trace with an [Error] prefix.
            _server.Files["/Broken/versions.xml"] = "<update><versions>";
            CheckUpdate.UpdatesBasePath = _server.BaseUrl;

            using (var trace = new TraceCapture())
            {
                Assert.Null(CheckUpdate.IsUpdateAvailableFullInfo("Broken", new Version(1, 0, 0)));

                Assert.Contains("[Error] CheckUpdate::IsUpdateAvailable failed System.Xml.XmlException", trace.Text);
            }
        }

        [Fact]
        public void IsUpdateAvailableFullInfo2_CombinesTheBasePathWithTheProductPath()
        {
            // The base path has no trailing slash, yet the combined URL must still keep the
            // updates segment.
            CheckUpdate.UpdatesBasePath = _server.BaseUrl + "updates";
            _server.Files["/updates/Retail/versions.xml"] = _server.Files["/Retail/versions.xml"];
            _server.Files["/updates/Retail/1.3.0/update.xml"] = _server.Files["/Retail/1.3.0/update.xml"];

            // 1.2.5 is newer than 1.2.0, so 1.3.0 is found, and the result records the base path
            // it was read from.
            var found = CheckUpdate.IsUpdateAvailableFullInfo2("Retail", new Version(1, 2, 5), "Retail");

            Assert.Equal(new Version(1, 3, 0), found.Version);
            Assert.Equal(_server.BaseUrl + "updates", found.DirectUpdateBasePath);
        }

        [Fact]
        public void IsUpdateAvailableFullInfoPath_ReadsTheProductUnderTheGivenPath()
        {
            // Takes the base path as an argument instead of the static UpdatesBasePath. From 1.1.5
            // with the tag retail, 1.2.0 is the only newer version that matches.
            var found = CheckUpdate.IsUpdateAvailableFullInfoPath(_server.BaseUrl.TrimEnd('/'), new Version(1, 1, 5), "Retail", "retail");

            Assert.Equal(new Version(1, 2, 0), found.Version);
        }

        [Theory]
        [InlineData("http://host/base/path", "product/versions.xml", "http://host/base/path/product/versions.xml")]
        [InlineData("http://host", "product/versions.xml", "http://host/product/versions.xml")]
        [InlineData("not a uri", "product", "")]
        public void CombineUriToString_KeepsTheBasePath(string baseUri, string relative, string expected)
        {
            // The relative part is appended after the whole base path instead of replacing its
            // last segment, and a base that cannot be parsed gives an empty string.
            Assert.Equal(expected, CheckUpdate.CombineUriToString(baseUri, relative));
        }
    }
}
