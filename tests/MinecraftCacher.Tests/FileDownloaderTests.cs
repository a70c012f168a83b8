using System.IO;
using Xunit;

namespace Minecraft_Cacher.Tests
{
    public class FileDownloaderTests
    {
        [Fact]
        public void KeepsAFileThatIsThereOnlyWhenNotOverwriting()
        {
            using (Downloads hosts = new Downloads())
            {
                hosts.Put("all.json", "served");
                string url = hosts.BaseUrl + "all.json";
                string path = Path.GetTempFileName();
                File.WriteAllText(path, "kept");
                FileDownloader fileDownloader = new FileDownloader();

                fileDownloader.Download(url, path, false);
                Assert.Equal("kept", File.ReadAllText(path));
                fileDownloader.Download(url, path);
                Assert.Equal("served", File.ReadAllText(path));
                File.Delete(path);
                fileDownloader.Download(url, path, false);
                Assert.Equal("served", File.ReadAllText(path));
                File.Delete(path);
            }
        }
    }
}
