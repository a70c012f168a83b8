using System.IO;
using System.Net;
using System.Text;

namespace Minecraft_Cacher
{
    public class FileDownloader
    {
        public string Download(string url)
        {
            using (WebClient client = new WebClient())
            {
                client.Encoding = Encoding.UTF8;
                return client.DownloadString(url);
            }
        }

        public void Download(string url, string path)
        {
            Download(url, path, true);
        }

        /// <summary>
        /// Saves the body at path; with overwrite false a file that is already there is kept.
        /// </summary>
        public void Download(string url, string path, bool overwrite)
        {
            if (!overwrite && File.Exists(path))
                return;

            using (WebClient client = new WebClient())
            {
                client.DownloadFile(url, path);
            }
        }
    }
}
