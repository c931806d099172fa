/*
 * Tests the statistics upload tool. On success, Send posts a file as multipart form data, adds the
 * device id to the query and deletes the file. When the server is gone, Send fails and keeps the
 * file. Main with too few arguments writes the arguments and a usage message to its log.
 */
using System.IO;
using System.Linq;
using System.Text;
using StatisticSenderUtil;
using Xunit;

namespace Alnotor.Tests.Upload
{
    public class FileTransferUtilityTests
    {
        [Fact]
        public void Send_PostsTheFileWithTheDeviceIdAndDeletesIt()
        {
            using (var server = new TestServer())
            using (var folder = new TempFolder())
            {
                string file = folder.File("Retail15Wizard.stat");
                File.WriteAllText(file, "statistics-content");

                // The existing query a=1 must survive next to the added deviceId.
                Assert.True(FileTransferUtility.Send(server.BaseUrl + "api/statistics?a=1", file, "WinMACHINE"));

                ReceivedRequest request = server.Requests.Single();
                Assert.Equal("POST", request.Method);
                Assert.Equal("/api/statistics", request.Url.AbsolutePath);
                Assert.Contains("deviceId=WinMACHINE", request.Url.Query);
                Assert.Contains("a=1", request.Url.Query);
                Assert.StartsWith("multipart/form-data; boundary=", request.ContentType);
                string body = Encoding.UTF8.GetString(request.Body);
                Assert.Contains("filename=\"Retail15Wizard.stat\"", body);
                Assert.Contains("statistics-content", body);
                // The file is removed only after a successful upload.
                Assert.False(File.Exists(file));
            }
        }

        [Fact]
        public void Send_FailsAndKeepsTheFileWhenTheServerCannotBeReached()
        {
            using (var folder = new TempFolder())
            {
                string file = folder.File("stat");
                File.WriteAllText(file, "x");
                string url;
                // The server is disposed before the send, so nothing listens on its port and the
                // connection fails.
                using (var server = new TestServer())
                {
                    url = server.BaseUrl;
                }

                Assert.False(FileTransferUtility.Send(url, file, "id"));
                Assert.True(File.Exists(file));
            }
        }

        [Fact]
        public void Main_WithFewerThanThreeArguments_LogsTheUsageLine()
        {
            // Calls the tool's entry point by reflection with a single argument, fewer than the
            // three it needs, and then reads the log file its logger names.
            typeof(FileTransferUtility).Assembly.EntryPoint.Invoke(null, new object[] { new[] { "only-one" } });

            string log = File.ReadAllText(CustomLogger.Instance.LogFilepath);
            Assert.Contains("argsItem: only-one", log);
            Assert.Contains("Wrong usage, please match with template", log);
        }
    }
}
