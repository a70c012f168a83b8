using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace Minecraft_Cacher.Tests
{
    public class MinecraftCacherTests
    {
        /// <summary>
        /// Runs a cache of the sample as the application does, from a thread with a message loop,
        /// and pumps it until DidFinishCaching.
        /// </summary>
        static MinecraftCacher Cache(Sample sample, Action<MinecraftCacher, string> progress)
        {
            MinecraftCacher cacher = null;
            Ui.Run(() =>
            {
                bool finished = false;
                cacher = new MinecraftCacher(sample.Cache);
                cacher.VersionManifestURL = sample.ManifestUrl;
                cacher.JavaManifestURL = sample.JavaUrl;
                cacher.DidReportProgress += (sender, e) => progress(cacher, e.message);
                cacher.DidFinishCaching += (sender, e) => finished = true;
                cacher.Cache();
                Ui.Pump(() => finished);
            });
            return cacher;
        }

        [Fact]
        public void CachesEveryListedFileOnceUnderItsHostAndPath()
        {
            using (Sample sample = new Sample())
            {
                string lastProgress = null;
                MinecraftCacher cacher = Cache(sample, (c, message) => lastProgress = message);

                Assert.False(cacher.DidEncounterErrors);
                string[][] links = File.ReadAllLines(Directory.GetFiles(sample.Cache, "links *.txt").Single()).Select(line => line.Split('\t')).ToArray();
                string[] hashes = links.Select(link => link[2]).ToArray();
                string[] served = sample.Hosts.Files.Where(file => file.Key != "manifest.json" && file.Key != "java.json").Select(file => Downloads.Sha1(file.Value)).ToArray();
                Assert.Equal(hashes.Length, hashes.Distinct().Count());
                Assert.Equal(served.Concat(sample.AssetHashes).Distinct().OrderBy(h => h), hashes.OrderBy(h => h));
                foreach (string[] link in links)
                    Assert.Equal(link[2], Downloads.Sha1(File.ReadAllBytes(sample.CachePath(link[0]))));
                // The library content that both versions list is stored under the first URL only.
                Assert.False(File.Exists(sample.CachePath(sample.Hosts.BaseUrl + "lib/b.jar")));

                Assert.Equal(sample.Hosts.Files["java.json"], File.ReadAllBytes(sample.CachePath(sample.JavaUrl)));
                string manifestFolder = Path.GetDirectoryName(sample.CachePath(sample.ManifestUrl));
                Assert.Equal(sample.Hosts.Files["manifest.json"], File.ReadAllBytes(Directory.GetFiles(manifestFolder, "manifest *.json").Single()));
                Assert.Contains(lastProgress, File.ReadAllLines(Directory.GetFiles(sample.Cache, "log *.txt").Single()));
            }
        }

        [Fact]
        public void AVersionWithoutSha1IsAnErrorAndAChangedFileIsFetchedAgain()
        {
            using (Sample sample = new Sample())
            {
                ((Newtonsoft.Json.Linq.JObject)sample.Versions[0]).Remove("sha1");
                sample.ServeManifest();
                string changed = sample.CachePath(sample.Hosts.BaseUrl + "b/client.jar");
                Directory.CreateDirectory(Path.GetDirectoryName(changed));
                File.WriteAllText(changed, "changed on disk");

                MinecraftCacher cacher = Cache(sample, (c, message) => { });

                Assert.True(cacher.DidEncounterErrors);
                Assert.False(File.Exists(sample.CachePath(sample.Hosts.BaseUrl + "a/client.jar")));
                Assert.Equal("client b", File.ReadAllText(changed));
                Assert.Equal("server b", File.ReadAllText(sample.CachePath(sample.Hosts.BaseUrl + "b/server.jar")));
            }
        }

        [Fact]
        public void ADownloadThatDoesNotMatchItsSha1IsAnErrorAndIsNotKept()
        {
            using (Sample sample = new Sample())
            {
                sample.Hosts.Files["b/log.xml"] = Encoding.UTF8.GetBytes("<changed on the way/>");

                MinecraftCacher cacher = Cache(sample, (c, message) => { });

                Assert.True(cacher.DidEncounterErrors);
                Assert.False(File.Exists(sample.CachePath(sample.Hosts.BaseUrl + "b/log.xml")));
            }
        }

        [Fact]
        public void HashesAFileThatAnotherReaderHoldsOpen()
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, "held");
            using (new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                Assert.Equal(Downloads.Sha1(Encoding.UTF8.GetBytes("held")).ToUpper(), new SHA1Hash().HashFile(path));
            File.Delete(path);
        }

        [Fact]
        public void CancellingStopsBeforeTheRest()
        {
            using (Sample sample = new Sample())
            {
                // The first version's details wait on the server until the cancel has been asked for.
                sample.Hosts.HeldPath = "a.json";
                MinecraftCacher cacher = Cache(sample, (c, message) =>
                {
                    if (message.StartsWith("Fetching version data for a"))
                    {
                        c.CancelCache();
                        sample.Hosts.Release.Set();
                    }
                });

                Assert.True(cacher.WasCancelled);
                Assert.False(File.Exists(sample.CachePath(sample.Hosts.BaseUrl + "b.json")));
                Assert.False(File.Exists(sample.CachePath(sample.Hosts.BaseUrl + "a/client.jar")));
            }
        }
    }
}
