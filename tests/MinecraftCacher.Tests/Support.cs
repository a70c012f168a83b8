using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Xunit;

// The tests share the registry and the forms of a display.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Minecraft_Cacher.Tests
{
    /// <summary>
    /// Runs each test on one thread with a WinForms message loop, as the program's UI thread;
    /// under Mono, WinForms hands the posts of every thread's BackgroundWorker to the first.
    /// </summary>
    static class Ui
    {
        private static readonly BlockingCollection<Action> tests = new BlockingCollection<Action>();

        static Ui()
        {
            Thread thread = new Thread(() =>
            {
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                foreach (Action test in tests.GetConsumingEnumerable())
                    test();
            });
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        public static void Run(Action body)
        {
            Exception error = null;
            ManualResetEvent done = new ManualResetEvent(false);
            tests.Add(() =>
            {
                try
                {
                    body();
                }
                catch (Exception e)
                {
                    error = e;
                }
                foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                    form.Dispose();
                done.Set();
            });
            done.WaitOne();
            if (error != null)
                ExceptionDispatchInfo.Capture(error).Throw();
        }

        public static void Pump(Func<bool> done)
        {
            DateTime end = DateTime.Now.AddSeconds(60);
            while (!done())
            {
                Assert.True(DateTime.Now < end, "timed out");
                Application.DoEvents();
                Thread.Sleep(5);
            }
        }

        public static string[] Popups()
        {
            return Application.OpenForms.OfType<Form2>().Select(form => form.Text).ToArray();
        }
    }

    /// <summary>
    /// Serves files from memory on 127.0.0.1 in place of the download hosts. A request for
    /// HeldPath sets Held and waits for Release.
    /// </summary>
    class Downloads : IDisposable
    {
        public readonly string BaseUrl = "http://127.0.0.1:" + FreePort() + "/";
        public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        public string HeldPath;
        public readonly ManualResetEvent Held = new ManualResetEvent(false);
        public readonly ManualResetEvent Release = new ManualResetEvent(false);
        private readonly HttpListener listener = new HttpListener();

        public Downloads()
        {
            listener.Prefixes.Add(BaseUrl);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                string path = context.Request.Url.AbsolutePath.TrimStart('/');
                if (path == HeldPath)
                {
                    Held.Set();
                    Release.WaitOne();
                }
                byte[] body;
                if (Files.TryGetValue(path, out body))
                {
                    context.Response.ContentLength64 = body.Length;
                    context.Response.OutputStream.Write(body, 0, body.Length);
                }
                else
                {
                    context.Response.StatusCode = 404;
                }
                context.Response.Close();
            }
        }

        public static int FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>
        /// Serves text at path and returns its url, size and sha1 as the manifests list them.
        /// </summary>
        public JObject Put(string path, string text)
        {
            Files[path] = Encoding.UTF8.GetBytes(text);
            return new JObject { ["url"] = BaseUrl + path, ["size"] = Files[path].Length, ["sha1"] = Sha1(Files[path]) };
        }

        public static string Sha1(byte[] data)
        {
            return BitConverter.ToString(SHA1.Create().ComputeHash(data)).Replace("-", "").ToLower();
        }

        public void Dispose()
        {
            Release.Set();
            listener.Close();
        }
    }

    /// <summary>
    /// A version manifest with two versions, their details and asset indexes, and a Java runtime
    /// index, served by Downloads. Asset URLs are built on a fixed host, so the assets are put in
    /// the cache beforehand.
    /// </summary>
    class Sample : IDisposable
    {
        public readonly Downloads Hosts = new Downloads();
        public readonly string Cache = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        public readonly JArray Versions = new JArray();
        public readonly List<string> AssetHashes = new List<string>();

        public Sample()
        {
            foreach (string id in new[] { "a", "b" })
            {
                JObject objects = new JObject();
                foreach (string asset in new[] { "asset " + id, "shared asset" })
                {
                    string hash = Downloads.Sha1(Encoding.UTF8.GetBytes(asset));
                    objects[asset] = new JObject { ["hash"] = hash, ["size"] = asset.Length };
                    AssetHashes.Add(hash);
                    string file = Path.Combine(Cache, "resources.download.minecraft.net", hash.Substring(0, 2), hash);
                    Directory.CreateDirectory(Path.GetDirectoryName(file));
                    File.WriteAllText(file, asset);
                }
                JObject details = new JObject
                {
                    ["downloads"] = new JObject { ["client"] = Hosts.Put(id + "/client.jar", "client " + id), ["server"] = Hosts.Put(id + "/server.jar", "server " + id) },
                    // Both versions list the same library content, each under its own URL.
                    ["libraries"] = new JArray(new JObject { ["downloads"] = new JObject
                    {
                        ["artifact"] = Hosts.Put("lib/" + id + ".jar", "shared library"),
                        ["classifiers"] = new JObject { ["natives-linux"] = Hosts.Put("lib/" + id + "-natives.jar", "natives " + id) },
                    } }),
                    ["logging"] = new JObject { ["client"] = new JObject { ["file"] = Hosts.Put(id + "/log.xml", "<log " + id + "/>") } },
                    ["assetIndex"] = Hosts.Put(id + "/assets.json", new JObject { ["objects"] = objects }.ToString()),
                };
                JObject version = Hosts.Put(id + ".json", details.ToString());
                version["id"] = id;
                Versions.Add(version);
            }
            JObject runtime = new JObject { ["files"] = new JObject { ["bin/java"] = new JObject { ["downloads"] = new JObject
            {
                ["lzma"] = Hosts.Put("java.lzma", "packed java"),
                ["raw"] = Hosts.Put("java", "java"),
            } } } };
            JObject runtimeEntry = new JObject { ["manifest"] = Hosts.Put("runtime.json", runtime.ToString()) };
            Hosts.Put("java.json", new JObject { ["linux"] = new JObject { ["java-runtime-alpha"] = new JArray(runtimeEntry) } }.ToString());
            ServeManifest();
        }

        public string ManifestUrl { get { return Hosts.BaseUrl + "manifest.json"; } }

        public string JavaUrl { get { return Hosts.BaseUrl + "java.json"; } }

        /// <summary>
        /// Serves the version manifest as Versions stands and returns its text.
        /// </summary>
        public string ServeManifest()
        {
            string text = new JObject { ["versions"] = Versions }.ToString();
            Hosts.Put("manifest.json", text);
            return text;
        }

        /// <summary>
        /// Where the cache keeps the file of a URL: under its host and path.
        /// </summary>
        public string CachePath(string url)
        {
            Uri uri = new Uri(url);
            return Path.Combine(Cache, uri.Authority, uri.AbsolutePath.TrimStart('/'));
        }

        public void Dispose()
        {
            Hosts.Dispose();
            Directory.Delete(Cache, true);
        }
    }
}
