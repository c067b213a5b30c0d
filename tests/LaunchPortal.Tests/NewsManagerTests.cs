/*
 * Tests two paths of the news code. The first writes a news file to a fixed temporary path, loads
 * it through NewsManager.UpdateNews and filters the items by validity. The second calls the
 * private DownloadString method by reflection against a local HttpListener that answers with a
 * gzip body. That listener thread serves exactly two requests, so the warm-up request must come
 * before the real one.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using LaunchPortal.News;
using Xunit;

namespace LaunchPortal.Tests
{
    public class NewsManagerTests
    {
        [Fact]
        public void UpdateNews_ReadsTheNewsFileAndDropsItemsPastTheirStopDate()
        {
            // The test App.config points newsLocation at this file.
            Directory.CreateDirectory("/tmp/LaunchPortal.Tests");
            // The second item's StopDate is long past, so only the first should count as valid.
            File.WriteAllText("/tmp/LaunchPortal.Tests/news.xml", "<News><NewsItems>" +
                "<NewsItem><Text>Current</Text></NewsItem>" +
                "<NewsItem><Text>Old</Text><StopDate>2000-01-01</StopDate></NewsItem></NewsItems></News>");

            var news = NewsManager.UpdateNews();

            Assert.True(news.ShowNews);
            // Items are filtered through IsValid here, so the assertion shows that the stop date
            // marks an item invalid rather than removing it from the list.
            Assert.Equal(new[] { "Current" }, news.NewsItems.Where(i => i.IsValid).Select(i => i.Text));
        }

        [Fact]
        public void DownloadString_UnpacksAGzipAnswer()
        {
            // Binding to port 0 lets the system pick a free port. The probe is then stopped so
            // that HttpListener can take that same port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            Task.Run(() =>
            {
                // Serves two requests: the warm-up DownloadData call and then the DownloadString
                // call.
                for (int i = 0; i < 2; i++)
                {
                    var context = listener.GetContext();
                    var packed = new MemoryStream();
                    // The true argument leaves packed open after the gzip stream is disposed.
                    // Disposing writes the gzip footer, so packed is complete only after this
                    // block.
                    using (var gzip = new GZipStream(packed, CompressionMode.Compress, true))
                    {
                        // "<News />" is eight ASCII bytes, hence the count of 8.
                        gzip.Write(Encoding.UTF8.GetBytes("<News />"), 0, 8);
                    }
                    context.Response.AddHeader("Content-Encoding", "gzip");
                    context.Response.OutputStream.Write(packed.ToArray(), 0, (int)packed.Length);
                    context.Response.Close();
                }
            });
            // A first request readies Mono's HTTP classes, which can take longer than the news
            // download's one-second limit.
            new WebClient().DownloadData(url);

            var download = typeof(NewsManager).GetMethod("DownloadString", BindingFlags.NonPublic | BindingFlags.Static);
            // The listener answers any path under the prefix, so adding news.xml only shapes the
            // URL.
            Assert.Equal("<News />", download.Invoke(null, new object[] { url + "news.xml" }));
            listener.Close();
        }
    }
}
