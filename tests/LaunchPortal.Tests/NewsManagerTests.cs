using System.IO;
using System.Linq;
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
            File.WriteAllText("/tmp/LaunchPortal.Tests/news.xml", "<News><NewsItems>" +
                "<NewsItem><Text>Current</Text></NewsItem>" +
                "<NewsItem><Text>Old</Text><StopDate>2000-01-01</StopDate></NewsItem></NewsItems></News>");

            var news = NewsManager.UpdateNews();

            Assert.True(news.ShowNews);
            Assert.Equal(new[] { "Current" }, news.NewsItems.Where(i => i.IsValid).Select(i => i.Text));
        }
    }
}
