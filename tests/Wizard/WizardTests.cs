/*
 * Tests the install wizard: the minimum platform version in its configuration, and its statistics,
 * which go to a fixed SQLite file in the temp folder. The statistics are written per wizard page
 * and then uploaded. The upload test routes HTTP through a TestServer acting as a proxy and turns
 * the posted multipart body back into a file. It reads that file's rows with the same password,
 * then waits for the uploader to delete the temp file.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Serialization;
using Alnotor.Infrastructure.Statistics.Storage;
using Alnotor.Infrastructure.Statistics.Storage.SQLite;
using Alnotor.Tests.Statistics;
using MobileSmartsShop15.InstallWizard;
using MobileSmartsShop15.InstallWizard.Statistics;
using Xunit;

namespace Alnotor.Tests.Wizard
{
    public class WizardTests
    {
        private const string PASSWORD = "SQLITE_PASSWORD_PLACEHOLDER";
        /// <summary>
        /// The same path the wizard's statistics code writes to, and each test deletes it before
        /// starting.
        /// </summary>
        private static readonly string StatFile = Path.Combine(Path.GetTempPath(), RetailStatistics.SQLITE_FILENAME);

        [Fact]
        public void Load_ReadsTheMinimumPlatformVersionFromTheEmbeddedConfiguration()
        {
            // The embedded configuration must give 3.3.0.0.
            Assert.Equal(new Version(3, 3, 0, 0), InstallerConfiguration.Load().MinPlatformVersion);
        }

        [Theory]
        [InlineData("<InstallerConfig minPlatformVersion=\"\" />", "0.0.0.0")]
        [InlineData("<InstallerConfig />", null)]
        public void MinPlatformVersion_EmptyIsZero_MissingStaysUnset(string xml, string expected)
        {
            var config = (InstallerConfiguration)new XmlSerializer(typeof(InstallerConfiguration)).Deserialize(new StringReader(xml));

            Assert.Equal(expected, config.MinPlatformVersion?.ToString());
        }

        [Fact]
        public void MinPlatformVersion_Malformed_Throws()
        {
            // The setter parses the string, so a non-numeric value throws right away.
            Assert.ThrowsAny<Exception>(() => new InstallerConfiguration { MinPlatformVersionString = "three" });
        }

        [Fact]
        public void ComputerInfoEvent_StoresTheComputerInfoRowsInTheWizardsFile()
        {
            // Deleted first so that CreateDate and the rows come from this run.
            File.Delete(StatFile);
            RetailStatistics.InitStatistics();

            ComputerInfoEvent.Send();

            Assert.Contains("ProcessorCount", StatisticsFile.Read(StatFile, PASSWORD, "ComputerInfo", "OS(Environment)")["Value"].ToString());
            Assert.NotNull(StatisticsFile.Read(StatFile, PASSWORD, "ComputerInfo", "CreateDate"));
        }

        [Fact]
        public void SendEvents_StoresTheChoicesAndThePagePathAndUploadsTheFile()
        {
            using (var server = new TestServer())
            using (var folder = new TempFolder())
            {
                // Sends the wizard's HTTP through the test server as a proxy. The request line
                // then carries the absolute URL, so the real host can still be checked.
                Environment.SetEnvironmentVariable("http_proxy", server.BaseUrl);
                try
                {
                    File.Delete(StatFile);
                    RetailStatistics.InitStatistics();
                    // The pages go forward to SelectProductConfType, back to SelectGroupConfType,
                    // forward again and then to Finish. The 700 ms spent on the first visit to the
                    // product page must survive the back step.
                    Step("Welcome", true, 100);
                    Step("License", true, 100);
                    Step("SelectGroupConfType", true, 100);
                    Step("SelectProductConfType", true, 700);
                    Step("SelectGroupConfType", false, 100);
                    Step("SelectProductConfType", true, 100);
                    Step("Finish", true, 100);
                    RetailStatistics.ProductLevel = "Shop15Standard";

                    RetailStatistics.SendEvents(1);

                    // The upload may finish after SendEvents returns, so the test polls for it.
                    ReceivedRequest upload = WaitForUpload(server);
                    Assert.Equal("statistics.vendor.example", upload.Url.Host);
                    Assert.StartsWith("deviceId=Win", upload.Url.Query.TrimStart('?'));
                    string received = folder.File("received.stat");
                    File.WriteAllBytes(received, FilePart(upload));

                    Assert.Equal("Shop15Standard", StatisticsFile.Read(received, PASSWORD, "InstallCommon", "ProductLevel")["Value"]);
                    Assert.Equal(1L, StatisticsFile.Read(received, PASSWORD, "InstallCommon", "WizzardFinished")["ValueInt"]);
                    Assert.True((double)StatisticsFile.Read(received, PASSWORD, "InstallCommon", "TimeSpent")["ValueDateTime"] > 0);

                    string[] path = { "Welcome", "License", "SelectGroupConfType", "SelectProductConfType", "Finish" };
                    using (var file = new SQLiteFile(received, PASSWORD))
                    {
                        file.Init();
                        Assert.True(file.Open(false));
                        // Rows are keyed by PageNumber starting at 1. The seven steps leave five
                        // rows, one per page in the path below, in first-visit order.
                        var times = path.Select((name, i) => (DictionaryData)file.GetTable("WizardProcess").GetById(new IDField("PageNumber", i + 1))).ToList();
                        file.Close();

                        // TimeSpent is stored in minutes, so multiplying by 60 gives seconds to
                        // compare with the 700 ms stay.
                        Assert.Equal(path, times.Select(x => (string)x.Fields["PageName"]));
                        // The page left by Back keeps the time of its first visit.
                        Assert.True((double)times[3].Fields["TimeSpent"] * 60 > 0.7);
                    }
                }
                finally
                {
                    // Clears the proxy and waits for the temp file to go, so the next test starts
                    // without it.
                    Environment.SetEnvironmentVariable("http_proxy", null);
                    WaitUntilGone(StatFile);
                }
            }
        }

        private static void Step(string page, bool forward, int milliseconds)
        {
            // Records the page change, then stays on the page for the given time.
            RetailStatistics.AddPage(page, forward);
            Thread.Sleep(milliseconds);
        }

        private static ReceivedRequest WaitForUpload(TestServer server)
        {
            ReceivedRequest request = null;
            // Polls up to 300 times at 100 ms intervals, about 30 seconds, for the first recorded
            // request.
            for (int i = 0; i < 300 && !server.Requests.TryPeek(out request); i++)
            {
                Thread.Sleep(100);
            }
            Assert.NotNull(request);
            return request;
        }

        /// <summary>
        /// The uploaded file from a multipart body with one part.
        /// </summary>
        private static byte[] FilePart(ReceivedRequest request)
        {
            // The offsets found in this text are used directly on the body bytes, so they only
            // line up if the decoding gives exactly one character per byte.
            string text = Encoding.GetEncoding(28591).GetString(request.Body);
            // The file starts after the part header's blank line and ends before the CRLF that
            // comes before the closing boundary.
            int start = text.IndexOf("\r\n\r\n", StringComparison.Ordinal) + 4;
            int end = text.LastIndexOf("\r\n--", StringComparison.Ordinal);
            return request.Body.Skip(start).Take(end - start).ToArray();
        }

        /// <summary>
        /// The upload tool deletes the file once it is sent.
        /// </summary>
        private static void WaitUntilGone(string file)
        {
            // Gives up after about 10 seconds without failing the test.
            for (int i = 0; i < 100 && File.Exists(file); i++)
            {
                Thread.Sleep(100);
            }
        }
    }
}
