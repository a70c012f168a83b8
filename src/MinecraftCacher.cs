/*
 * Copies a game's published download tree into a local cache directory on a BackgroundWorker
 * thread. Cache resets state, opens a timestamped log and starts the worker, which fetches the
 * version manifest and the Java runtime index and then hands off to CacheMinecraft. CacheMinecraft
 * walks each version file with its libraries, logging config and asset index, plus each runtime
 * manifest, and collects unique url/size/SHA-1 entries into one queue. The queue is written to a
 * timestamped links file, and each entry is then hashed on disk and downloaded only when it is
 * missing or does not match. Progress text flows from the worker through ReportProgress to the
 * DidReportProgress event and the log, and DidFinishCaching follows once the worker ends.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Security.Cryptography;
using System.Windows.Forms;

using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace Minecraft_Cacher
{
    /// <summary>
    /// Each instance has one BackgroundWorker, and Cache ignores calls while it is busy, so the
    /// queue, flags and counters below belong to at most one run at a time.
    /// </summary>
    public class MinecraftCacher
    {
        //delegate events
        public event EventHandler<DidBeginCachingArgs> DidBeginCaching;
        /// <summary>
        /// Raised once per progress message and carries its text. Because the message goes through
        /// the BackgroundWorker, handlers run on the synchronization context captured when the
        /// worker started, which in a Windows Forms app is the UI thread.
        /// </summary>
        public event EventHandler<DidReportProgressArgs> DidReportProgress;
        /// <summary>
        /// Raised after IsCaching is cleared and the log is closed. This class sets nothing on the
        /// args, so handlers read WasCancelled and DidEncounterErrors to learn how the run ended.
        /// </summary>
        public event EventHandler<DidFinishCachingArgs> DidFinishCaching;

        //variables
        public bool IsCaching = false;
        /// <summary>
        /// Set inside the loops when CancellationPending is seen, and cleared by Cache before each
        /// run.
        /// </summary>
        public bool WasCancelled = false;
        public bool IsShowNotification = false;
        /// <summary>
        /// Stays set for the rest of a run once any parse gap, hash mismatch, caught exception or
        /// worker error occurs. Only ResetVariables clears it.
        /// </summary>
        public bool DidEncounterErrors = false;

        /// <summary>
        /// Bytes still to fetch. It starts as the sum of all queued sizes and drops by the size of
        /// each entry found intact on disk. Example: sizes 100, 200 and 300 with the 200-byte file
        /// already valid, so 600 drops to 400.
        /// </summary>
        public long downloadBytesExpected = 0;
        /// <summary>
        /// Bytes downloaded and verified during this run; a download whose hash fails adds nothing.
        /// In the example above, fetching the 100-byte file brings this to 100.
        /// </summary>
        public long downloadBytesCurrent = 0;
        /// <summary>
        /// Bytes of entries whose on-disk copy already matched its SHA-1, so it ends at 200 in the
        /// example. CacheMinecraft does not zero it with the other two counters; only
        /// ResetVariables does.
        /// </summary>
        public long cachedBytesConfirmed = 0;
        
        /// <summary>
        /// Root manifest that lists every version. Its local path under CacheDirectory comes from
        /// this URL through CreateDownloadPathFromURL.
        /// </summary>
        public string VersionManifestURL = "https://launchermeta.mojang.com/mc/game/version_manifest_v2.json";
        /// <summary>
        /// Index of runtime builds per platform. Both URL fields are public and settable, but they
        /// are only checked for empty strings in the constructor.
        /// </summary>
        public string JavaManifestURL = "https://launchermeta.mojang.com/v1/products/java-runtime/2ec0cc96c44e5a76b9c8b7c39df7210883d12871/all.json";

        /// <summary>
        /// The root manifest parsed into a dictionary. Newtonsoft leaves nested values as JArray
        /// and JObject, which is why CacheMinecraft casts its "versions" entry to JArray.
        /// </summary>
        public Dictionary<string, object> versionManifestDictionary;
        /// <summary>
        /// Created and wired in the constructor. Its IsBusy flag is what keeps Cache from starting
        /// a second run.
        /// </summary>
        public BackgroundWorker backgroundWorker;
        /// <summary>
        /// Shared by every fetch in a run, both the overloads that write to a path and the one
        /// whose string result is parsed.
        /// </summary>
        public FileDownloader fileDownloader;
        /// <summary>
        /// Replaced by Cache on each run and disposed in the completion handler, so it is usable
        /// only between those two points.
        /// </summary>
        public DataLog log;

        /// <summary>
        /// Every cached file, the log and the links file go under this directory.
        /// CreateDownloadPathFromURL refuses paths that resolve outside it.
        /// </summary>
        public string CacheDirectory;

        /// <summary>
        /// One stamp per run, shared by the log name, the renamed version manifest copy and the
        /// links file, so one run's files can be matched up. The parts are not zero-padded, so
        /// month 3 appears as 3, not 03.
        /// </summary>
        private string cacheTimeStamp = "";
        
        /// <summary>
        /// Hashes already queued. AddDownloadItem checks this list, so an entry with a repeated
        /// SHA-1 is queued only once, even under a different URL.
        /// </summary>
        private List<string> downloadHashList;
        /// <summary>
        /// The download queue in insertion order. Each entry has the keys url, size (as a decimal
        /// string) and hash, and files are checked and fetched in this order.
        /// </summary>
        private List<Dictionary<string, string>> downloadLinkDictionary;

        //constructor
        public MinecraftCacher(string CachePath)
        {
            //set variables
            CacheDirectory = CachePath;

            // Only empty strings are rejected. The two URLs come from field initializers, so this
            // check mainly applies to the cache path passed in.
            if (VersionManifestURL == "" || JavaManifestURL == "" || CacheDirectory == "")
                throw new InvalidOperationException("Input strings to MinecraftCacher object must be filled");

            //create classes
            versionManifestDictionary = new Dictionary<string, object>();
            // These two collections are kept in step by AddDownloadItem and cleared together in
            // ResetVariables and at the start of CacheMinecraft.
            downloadHashList = new List<string>();
            downloadLinkDictionary = new List<Dictionary<string, string>>();
            
            fileDownloader = new FileDownloader();

            //background worker
            backgroundWorker = new BackgroundWorker();
            // Progress reporting must be enabled or the worker's ReportProgress throws.
            // Cancellation support is needed for CancelCache to set CancellationPending, which
            // CacheMinecraft polls.
            backgroundWorker.WorkerReportsProgress = true;
            backgroundWorker.WorkerSupportsCancellation = true;
            // Handlers are attached once here, so every run reuses the same wiring.
            backgroundWorker.DoWork += backgroundWorker_DoWork;
            backgroundWorker.ProgressChanged += backgroundWorker_ProgressChanged;
            backgroundWorker.RunWorkerCompleted += backgroundWorker_RunWorkerCompleted;
        }
        
        //caching methods
        public void Cache()
        {
            //run caching async
            if (!backgroundWorker.IsBusy)
            {
                // Skipped entirely while the worker is busy, so a second Cache call during a run
                // has no effect. Clearing first matters because the counters accumulate with +=
                // and the queue only grows.
                ResetVariables();

                DateTime now = DateTime.Now;

                // Built from one DateTime.Now read, so all six parts come from the same instant.
                cacheTimeStamp = now.Year + "-" + now.Month + "-" + now.Day + "-" + now.Hour + "-" + now.Minute + "-" + now.Second;
                // Backslash separators are written directly here and in the other path builders,
                // so these paths follow Windows form.
                string logPath = CacheDirectory + @"\log " + cacheTimeStamp + ".txt";
                
                // The directory must exist before DataLog opens its file inside it.
                // CreateDirectory does nothing when the directory already exists.
                Directory.CreateDirectory(CacheDirectory);
                // The log has to exist before RunWorkerAsync, because the progress handler writes
                // every message to it.
                log = new DataLog(logPath);

                WasCancelled = false;
                
                //report delegates on the caller's thread, before the work begins
                if (DidBeginCaching != null)
                {
                    DidBeginCachingArgs args = new DidBeginCachingArgs();
                    // Handlers run synchronously on the caller's thread, so a slow handler delays
                    // the start of the worker.
                    DidBeginCaching(this, args);
                }

                // Returns at once; the work itself runs on a thread-pool thread.
                backgroundWorker.RunWorkerAsync();
            }
        }
        
        /// <summary>
        /// Only requests cancellation. The run stops at the next CancellationPending check, so the
        /// current download or hash finishes first, and the completion event still fires.
        /// </summary>
        public void CancelCache()
        {
            // Only sets CancellationPending. RunWorkerAsync clears that flag, so a cancel issued
            // while idle does not carry into the next run.
            backgroundWorker.CancelAsync();
        }

        /// <summary>
        /// Returns every run flag, counter and collection to its starting state. Cache calls it
        /// before each run.
        /// </summary>
        public void ResetVariables()
        {
            versionManifestDictionary.Clear();

            IsCaching = false;
            WasCancelled = false;
            
            IsShowNotification = false;
            DidEncounterErrors = false;
            
            downloadBytesExpected = 0;
            downloadBytesCurrent = 0;
            cachedBytesConfirmed = 0;
            
            downloadHashList.Clear();
            downloadLinkDictionary.Clear();
        }
        
        //background worker
        private void backgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // Set on the worker thread, so it stays false until the work begins.
            IsCaching = true;

            //get version manifest
            string versionManifestFilePath = CreateDownloadPathFromURL(VersionManifestURL);
            // The manifest's folder tree mirrors the URL's host and path, which may not exist yet.
            string versionManifestFileDirectory = Path.GetDirectoryName(versionManifestFilePath);
            if (!Directory.Exists(versionManifestFileDirectory))
            {
                Directory.CreateDirectory(versionManifestFileDirectory);
            }
            // Saved at the path derived from the URL. An exception here is outside
            // CacheMinecraft's catch, so it reaches RunWorkerCompleted as e.Error.
            fileDownloader.Download(VersionManifestURL, versionManifestFilePath);

            //get java runtime index
            string javaDownloadPath = CreateDownloadPathFromURL(JavaManifestURL);
            string javaDownloadDir = Path.GetDirectoryName(javaDownloadPath);
            if (!Directory.Exists(javaDownloadDir))
            {
                Directory.CreateDirectory(javaDownloadDir);
            }
            // Saved to disk. CacheMinecraft downloads the index again as a string to parse it.
            fileDownloader.Download(JavaManifestURL, javaDownloadPath, false);
            
            //parse json data
            string versionManifestData = fileDownloader.Download(VersionManifestURL);
                    
            // The text parsed below comes from a separate string download, not from the file saved
            // above. It is also written as a timestamped copy, so each run keeps the manifest it
            // worked from.
            string versionManifestRenamedFilePath = CreateDownloadPathFromURL(VersionManifestURL);
            // The timestamp goes before the last dot, so "name.json" becomes "name <stamp>.json".
            versionManifestRenamedFilePath = versionManifestRenamedFilePath.Insert(versionManifestRenamedFilePath.LastIndexOf(".")," " + cacheTimeStamp);

            // Goes through ReportProgress rather than the log directly, so the message reaches
            // both the event and the log.
            ReportProgress("Saving version manifest to \"" + versionManifestRenamedFilePath + "\"");
            File.WriteAllText(versionManifestRenamedFilePath, versionManifestData);
            
            // Must come before CacheMinecraft, which reads the "versions" array from this
            // dictionary.
            versionManifestDictionary = DeserializeJSON(versionManifestData);
            
            // Runs synchronously on the worker thread. It catches its own exceptions, so the
            // worker ends normally even after an error inside it.
            CacheMinecraft();
        }

        /// <summary>
        /// Runs on the context that started the worker. The percent is always 0 here; only
        /// UserState carries the message.
        /// </summary>
        private void backgroundWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            //report delegates
            if (DidReportProgress != null)
            {
                DidReportProgressArgs args = new DidReportProgressArgs();
                // UserState is the string passed to ReportProgress, so ToString returns it
                // unchanged.
                args.message = e.UserState.ToString();
                DidReportProgress(this, args);
            }

            //log
            log.Log(e.UserState.ToString());
        }

        /// <summary>
        /// IsCaching is cleared before the finish event, so handlers see the cacher as idle. The
        /// log is closed here, after every progress message has reached it.
        /// </summary>
        private void backgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            IsCaching = false;
            log.Dispose();

            // A worker that threw ended the run with errors.
            if (e.Error != null)
                DidEncounterErrors = true;

            //report delegates
            if (DidFinishCaching != null)
            {
                DidFinishCachingArgs args = new DidFinishCachingArgs();
                DidFinishCaching(this, args);
            }
        }
        
        //helper methods
        private Dictionary<string,object> DeserializeJSON(string InputJSON)
        {
            // Only the top level becomes a dictionary; nested objects and arrays stay as JObject
            // and JArray. Invalid JSON throws, and the caller's catch or the worker's completion
            // reports it.
            return JsonConvert.DeserializeObject<Dictionary<string, object>>(InputJSON);
        }

        /// <summary>
        /// Sends the message through the BackgroundWorker, whose progress handler raises
        /// DidReportProgress and logs the text.
        /// </summary>
        private void ReportProgress(String progressString)
        {
            // The 0 is a fixed percent that the handler ignores.
            backgroundWorker.ReportProgress(0, progressString);
        }

        /// <summary>
        /// Logs only, without raising DidReportProgress. It writes from the worker thread directly,
        /// whereas ReportProgress messages are logged by the progress handler.
        /// </summary>
        private void WriteProgress(string progressString)
        {
            log.Log(progressString);
        }

        /// <summary>
        /// Hashes the whole file and uses exact string equality against the uppercased expected
        /// value. A match therefore needs HashFile to return that same uppercase text.
        /// </summary>
        private bool CompareFileHash(string filePath, string comparatorHash)
        {
            SHA1Hash sha1Hash = new SHA1Hash();

            string inputHash = comparatorHash.ToUpper();
            string fileHash = sha1Hash.HashFile(filePath);

            if (fileHash == inputHash)
                return true;
            
            return false;
        }

        /// <summary>
        /// Queues one url/size/sha1 object and reports whether it was usable. A missing size
        /// becomes 0 and the item is still queued. A missing url or sha1 queues nothing and returns
        /// false. Example: an object with url and sha1 but no size yields an entry of size 0 and
        /// true.
        /// </summary>
        private bool ParseDownloadItem(JObject downloadObject)
        {
            string url = "";
            long size = 0;
            string sha1 = "";

            // Each read is guarded by ContainsKey, so absent keys keep their empty or zero
            // defaults instead of throwing.
            if (downloadObject.ContainsKey("url"))
                url = (string)downloadObject["url"];

            if (downloadObject.ContainsKey("size"))
                size = (long)downloadObject["size"];
                
            if (downloadObject.ContainsKey("sha1"))
                sha1 = (string)downloadObject["sha1"];
                
            if (url != "" && sha1 != "")
            {
                AddDownloadItem(url, size, sha1);

                return true;
            }

            return false;
        }

        /// <summary>
        /// Removes duplicates by hash only. A second call with the same SHA-1 and a different URL
        /// is dropped, so the first URL seen wins. The lookup is a linear scan of downloadHashList.
        /// </summary>
        private void AddDownloadItem(string url, long size, string hash)
        {
            if (!downloadHashList.Contains(hash))
            {
                Dictionary<string, string> downloadItem = new Dictionary<string, string>();
                downloadItem.Add("url", url);
                // Size is stored as text and parsed back with long.Parse both when the links file
                // is written and when files are fetched.
                downloadItem.Add("size", size.ToString());
                downloadItem.Add("hash", hash);
                
                downloadLinkDictionary.Add(downloadItem);
                downloadHashList.Add(hash);    
            }
        }

        /// <summary>
        /// Builds the download queue from the versions, their contents and asset indexes, and the
        /// Java runtimes, then writes the links file and syncs each queued file. The outer catch
        /// turns any exception that reaches it into an error flag and a message box, which skips
        /// everything after the throw.
        /// </summary>
        private void CacheMinecraft()
        {
            try
            {
                // Cleared again here, so the queue holds only this run's entries even when
                // ResetVariables was not called first.
                downloadHashList.Clear();
                downloadLinkDictionary.Clear();
            
                //cache version details
                if (versionManifestDictionary.ContainsKey("versions"))
                {
                    // A JArray because DeserializeJSON leaves nested arrays as Newtonsoft tokens.
                    // A "versions" value of another type throws and lands in the outer catch.
                    JArray versionArray = (JArray)versionManifestDictionary["versions"];

                    // Cancellation is checked at the top and bottom of each version. The bottom
                    // check also picks up a cancel seen inside the asset loop, whose own break
                    // leaves only that inner loop.
                    for (int i = 0; i < versionArray.Count; i++)
                    {
                        //return to main and exit if cancellation pending
                        if (backgroundWorker.CancellationPending)
                        {
                            WasCancelled = true;
                            break;
                        }
                        
                        // Per-version catch: a malformed version is reported and the loop moves on
                        // to the next one.
                        try
                        {
                            JObject versionObject = (JObject)versionArray[i];

                            // Queues the version file itself by its url and sha1. The result also
                            // decides whether the version's contents are read below.
                            bool parsedManifestResult = ParseDownloadItem(versionObject);

                            //get version details (id, url)
                            string id = "";
                            string url = "";

                            // A missing id or url is flagged but does not stop the loop. The id
                            // appears only in progress messages, and a missing url already makes
                            // parsedManifestResult false.
                            if (versionObject.ContainsKey("id"))
                            {
                                id = (string)versionObject["id"];
                            }
                            else
                            {
                                ReportProgress("versions->[" + i + "]->id does not exist");
                                DidEncounterErrors = true;
                            }

                            if (versionObject.ContainsKey("url"))
                            {
                                url = (string)versionObject["url"];
                            }
                            else
                            {
                                ReportProgress("versions->[" + i + "]->url does not exist");
                                DidEncounterErrors = true;
                            }
                            
                            // Only versions with both url and sha1 reach this branch, so url is
                            // non-empty here.
                            if (parsedManifestResult)
                            {
                                //download or open the version manifest file
                                string downloadFilePath = CreateDownloadPathFromURL(url);

                                string versionData = "";

                                // An existing file is reused without a hash check. The sync loop
                                // at the end still hashes it against the queued sha1 and fetches
                                // it again on a mismatch.
                                if (!File.Exists(downloadFilePath))
                                {
                                    ReportProgress("Fetching version data for " + id + " from " + url + " to " + downloadFilePath);

                                    string downloadFileDirectory = Path.GetDirectoryName(downloadFilePath);
                                    if (!Directory.Exists(downloadFileDirectory))
                                    {
                                        Directory.CreateDirectory(downloadFileDirectory);
                                    }
                                    // Written directly to the mirrored path; the folder must exist
                                    // first, hence the check above.
                                    fileDownloader.Download(url, downloadFilePath);
                                }
                                else
                                {
                                    ReportProgress("Loading version data for " + id + " from " + downloadFilePath);
                                }

                                // Read from disk in both cases, so a freshly downloaded file
                                // follows the same path as a cached one.
                                StreamReader fileReader = new StreamReader(downloadFilePath);
                                versionData = fileReader.ReadToEnd();
                                fileReader.Close();

                                //deserialize the json from that data
                                Dictionary<string, object> particularVersionManifestDictionary = DeserializeJSON(versionData);
                                // A missing downloads object is reported but not flagged as an
                                // error, whereas an entry that is present but fails to parse is
                                // flagged.
                                if (particularVersionManifestDictionary.ContainsKey("downloads"))
                                {
                                    JObject downloadObjects = (JObject)particularVersionManifestDictionary["downloads"];

                                    // Each of these five keys is optional; only the ones present
                                    // are queued.
                                    if (downloadObjects.ContainsKey("client"))
                                    {
                                        JObject clientObject = (JObject)downloadObjects["client"];
                                        bool parsed = ParseDownloadItem(clientObject);
                                        if (!parsed)
                                        {
                                            ReportProgress("Failed to parse downloads->client");
                                            DidEncounterErrors = true;
                                        }
                                    }

                                    if (downloadObjects.ContainsKey("client_mappings"))
                                    {
                                        JObject clientMappingsObject = (JObject)downloadObjects["client_mappings"];
                                        bool parsed = ParseDownloadItem(clientMappingsObject);
                                        if (!parsed)
                                        {
                                            ReportProgress("Failed to parse downloads->client_mappings");
                                            DidEncounterErrors = true;
                                        }
                                    }

                                    if (downloadObjects.ContainsKey("server"))
                                    {
                                        JObject serverObject = (JObject)downloadObjects["server"];
                                        bool parsed = ParseDownloadItem(serverObject);
                                        if (!parsed)
                                        {
                                            ReportProgress("Failed to parse downloads->server");
                                            DidEncounterErrors = true;
                                        }
                                    }

                                    if (downloadObjects.ContainsKey("server_mappings"))
                                    {
                                        JObject server_mappingsObject = (JObject)downloadObjects["server_mappings"];
                                        bool parsed = ParseDownloadItem(server_mappingsObject);
                                        if (!parsed)
                                        {
                                            ReportProgress("Failed to parse downloads->server_mappings");
                                            DidEncounterErrors = true;
                                        }
                                    }

                                    if (downloadObjects.ContainsKey("windows_server"))
                                    {
                                        JObject windows_serverObject = (JObject)downloadObjects["windows_server"];
                                        bool parsed = ParseDownloadItem(windows_serverObject);
                                        if (!parsed)
                                        {
                                            ReportProgress("Failed to parse downloads->windows_server");
                                            DidEncounterErrors = true;
                                        }
                                    }
                                }
                                else
                                {
                                    ReportProgress("downloads key does not exist");
                                }

                                // A missing libraries key is only reported, while a library that
                                // lacks its downloads object is flagged as an error.
                                if (particularVersionManifestDictionary.ContainsKey("libraries"))
                                {
                                    JArray librariesArray = (JArray)particularVersionManifestDictionary["libraries"];
                                    // Libraries are not polled for cancellation; in this stage
                                    // only the version and asset loops check it.
                                    for (int j = 0; j < librariesArray.Count; j++)
                                    {
                                        JObject librariesObject = (JObject)librariesArray[j];

                                        if (librariesObject.ContainsKey("downloads"))
                                        {
                                            JObject downloadsObject = (JObject)librariesObject["downloads"];

                                            // The artifact and each classifier are queued
                                            // separately. Duplicates shared across versions
                                            // collapse into one entry in AddDownloadItem by hash.
                                            if (downloadsObject.ContainsKey("artifact"))
                                            {
                                                JObject artifactObject = (JObject)downloadsObject["artifact"];
                                                bool parsed = ParseDownloadItem(artifactObject);
                                                if (!parsed)
                                                {
                                                    ReportProgress("Failed to parse libraries->[" + j + "]->downloads->artifact");
                                                    DidEncounterErrors = true;
                                                }
                                            }

                                            // Six classifier keys are looked for; any other
                                            // classifier name is ignored.
                                            if (downloadsObject.ContainsKey("classifiers"))
                                            {
                                                JObject classifiersObject = (JObject)downloadsObject["classifiers"];

                                                if (classifiersObject.ContainsKey("natives-linux"))
                                                {
                                                    JObject nativesLinuxObject = (JObject)classifiersObject["natives-linux"];
                                                    bool parsed = ParseDownloadItem(nativesLinuxObject);
                                                    if (!parsed)
                                                    {
                                                        ReportProgress("Failed to parse libraries->[" + j + "]->downloads->classifiers->natives-linux");
                                                        DidEncounterErrors = true;
                                                    }
                                                }

                                                if (classifiersObject.ContainsKey("natives-windows"))
                                                {
                                                    JObject nativesWindowsObject = (JObject)classifiersObject["natives-windows"];
                                                    bool parsed = ParseDownloadItem(nativesWindowsObject);
                                                    if (!parsed)
                                                    {
                                                        ReportProgress("Failed to parse libraries->[" + j + "]->downloads->classifiers->natives-windows");
                                                        DidEncounterErrors = true;
                                                    }
                                                }
                                                
                                                if (classifiersObject.ContainsKey("natives-osx"))
                                                {
                                                    JObject nativesOsxObject = (JObject)classifiersObject["natives-osx"];
                                                    bool parsed = ParseDownloadItem(nativesOsxObject);
                                                    if (!parsed)
                                                    {
                                                        ReportProgress("Failed to parse libraries->[" + j + "]->downloads->classifiers->natives-osx");
                                                        DidEncounterErrors = true;
                                                    }
                                                }

                                                if (classifiersObject.ContainsKey("natives-macos"))
                                                {
                                                    JObject nativesMacosObject = (JObject)classifiersObject["natives-macos"];
                                                    bool parsed = ParseDownloadItem(nativesMacosObject);
                                                    if (!parsed)
                                                    {
                                                        ReportProgress("Failed to parse libraries->[" + j + "]->downloads->classifiers->natives-macos");
                                                        DidEncounterErrors = true;
                                                    }
                                                }

                                                if (classifiersObject.ContainsKey("natives-macos-arm64"))
                                                {
                                                    JObject nativesMacosArm64Object = (JObject)classifiersObject["natives-macos-arm64"];
                                                    bool parsed = ParseDownloadItem(nativesMacosArm64Object);
                                                    if (!parsed)
                                                    {
                                                        ReportProgress("Failed to parse libraries->[" + j + "]->downloads->classifiers->natives-macos-arm64");
                                                        DidEncounterErrors = true;
                                                    }
                                                }

                                                if (classifiersObject.ContainsKey("sources"))
                                                {
                                                    JObject sourcesObject = (JObject)classifiersObject["sources"];
                                                    bool parsed = ParseDownloadItem(sourcesObject);
                                                    if (!parsed)
                                                    {
                                                        ReportProgress("Failed to parse libraries->[" + j + "]->downloads->classifiers->sources");
                                                        DidEncounterErrors = true;
                                                    }
                                                }
                                            }
                                        }
                                        else
                                        {
                                            ReportProgress("libraries->" + j + "->downloads does not exist");
                                            DidEncounterErrors = true;
                                        }
                                    }
                                }
                                else
                                {
                                    ReportProgress("libraries key does not exist");
                                }

                                // Logging config is optional at every level; absences are reported
                                // but never set DidEncounterErrors.
                                if (particularVersionManifestDictionary.ContainsKey("logging"))
                                {
                                    JObject loggingObject = (JObject)particularVersionManifestDictionary["logging"];

                                    if (loggingObject.ContainsKey("client"))
                                    {
                                        JObject clientObject = (JObject)loggingObject["client"];

                                        if (clientObject.ContainsKey("file"))
                                        {
                                            JObject fileObject = (JObject)clientObject["file"];
                                            bool parsed = ParseDownloadItem(fileObject);
                                            if (!parsed)
                                            {
                                                ReportProgress("Failed to parse logging->client->file");
                                                DidEncounterErrors = true;
                                            }
                                        }
                                        else
                                        {
                                            ReportProgress("logging->client->file does not exist");
                                        }
                                    }
                                    else
                                    {
                                        ReportProgress("logging->client does not exist");
                                    }
                                }

                                //insert asset index data into download dictionary
                                string assetIndexURL = "";

                                if (particularVersionManifestDictionary.ContainsKey("assetIndex"))
                                {
                                    JObject assetIndexObject = (JObject)particularVersionManifestDictionary["assetIndex"];
                                    // The index file is queued like any other item. It is also
                                    // fetched right away, because its contents list the assets to
                                    // queue.
                                    bool parsed = ParseDownloadItem(assetIndexObject);

                                    if (assetIndexObject.ContainsKey("url"))
                                    {
                                        assetIndexURL = (string)assetIndexObject["url"];
                                    }

                                    if (!parsed)
                                    {
                                        ReportProgress("Failed to parse assetIndex");
                                        DidEncounterErrors = true;
                                    }
                                }

                                // assetIndexURL stays empty when assetIndex or its url is missing.
                                // The Substring in CreateDownloadPathFromURL then throws, and the
                                // per-version catch reports it.
                                string assetIndexFilePath = CreateDownloadPathFromURL(assetIndexURL);

                                // Same reuse-or-fetch rule as the version file: an existing copy
                                // is read without a hash check, and the final sync loop verifies
                                // it.
                                if (!File.Exists(assetIndexFilePath))
                                {
                                    ReportProgress("Fetching assetIndex for " + id + " from " + assetIndexURL + " to " + assetIndexFilePath);

                                    string downloadFileDirectory = Path.GetDirectoryName(assetIndexFilePath);
                                    if (!Directory.Exists(downloadFileDirectory))
                                    {
                                        Directory.CreateDirectory(downloadFileDirectory);
                                    }
                                    fileDownloader.Download(assetIndexURL, assetIndexFilePath);
                                }
                                else
                                {
                                    ReportProgress("Loading assetIndex for " + id + " from " + assetIndexFilePath);
                                }
                                
                                string assetFileContents = "";
                                StreamReader assetFileReader = new StreamReader(assetIndexFilePath);
                                assetFileContents = assetFileReader.ReadToEnd();
                                assetFileReader.Close();

                                // An empty index file is reported as an error instead of being
                                // parsed.
                                if (assetFileContents != "")
                                {
                                    Dictionary<string, Object> assetIndexJsonDictionary = DeserializeJSON(assetFileContents);
                                    // Only the objects map is read; other keys in the index are
                                    // ignored.
                                    if (assetIndexJsonDictionary.ContainsKey("objects"))
                                    {
                                        JObject assetIndexObjects = (JObject)assetIndexJsonDictionary["objects"];
                                        
                                        string assetURL = "";
                                        long size = 0;
                                        string hash = "";

                                        // Assets are keyed by name in "objects", but only each
                                        // value's hash and size are used. The name plays no part
                                        // in the URL.
                                        foreach (KeyValuePair<string, JToken> asset in assetIndexObjects)
                                        {
                                            //return to main and exit if cancellation pending
                                            if (backgroundWorker.CancellationPending)
                                            {
                                                // This break leaves only the asset loop. The check
                                                // after the per-version catch then stops the version
                                                // loop.
                                                WasCancelled = true;
                                                break;
                                            }
                                            
                                            //get value
                                            JObject assetObject = (JObject)asset.Value;

                                            //get asset hash and download url
                                            if (assetObject.ContainsKey("hash"))
                                            {
                                                hash = (string)assetObject["hash"];
                                                string hashFolder = hash.Substring(0,2);

                                                // Asset URLs are sharded by hash, with the first two
                                                // hex characters naming the folder. Example: hash
                                                // "3f9c..." gives a URL ending in /3f/3f9c..., which
                                                // CreateDownloadPathFromURL mirrors into
                                                // <cache>\<host>\3f\3f9c....
                                                assetURL = @"http://resources.download.minecraft.net/" + hashFolder + @"/" + hash;
                                            }
                                            else
                                            {
                                                ReportProgress("assetIndex hash not found");
                                                DidEncounterErrors = true;
                                            }

                                            if (assetObject.ContainsKey("size"))
                                            {
                                                size = (long)assetObject["size"];
                                            }

                                            // Assets carry no sha1 key, so they skip
                                            // ParseDownloadItem and go straight to AddDownloadItem
                                            // with the index's hash.
                                            AddDownloadItem(assetURL, size, hash);
                                        }
                                    }
                                }
                                else
                                {
                                    ReportProgress("assetIndex returned empty for " + id );
                                    DidEncounterErrors = true;
                                }
                            }
                            else
                            {
                                // Reached when the version entry lacks url or sha1; that version's
                                // contents are skipped.
                                ReportProgress("ERROR: version JSON URL is empty");
                                DidEncounterErrors = true;
                            }
                            
                        }
                        catch (Exception ex)
                        {
                            // Only the exception message is reported; the stack trace is not.
                            ReportProgress("ERROR: in foreach version: " + ex.Message);
                            DidEncounterErrors = true;
                        }

                        //return to main and exit if cancellation pending
                        if (backgroundWorker.CancellationPending)
                        {
                            WasCancelled = true;
                            break;
                        }
                    }
                }
                else
                {
                    // Without versions, the run still goes on to the Java runtimes and the sync
                    // loop.
                    ReportProgress("versions does not exist");
                    DidEncounterErrors = true;
                }

                //download and read the java runtime index
                ReportProgress("Downloading Java Runtime index...");
                // Fetched as a string and parsed directly; this copy is not written to disk.
                string javaRuntimeIndexData = fileDownloader.Download(JavaManifestURL);
                Dictionary<string, object> javaRuntimeIndexDownload = DeserializeJSON(javaRuntimeIndexData);

                // Five platform keys and three component keys give at most 15 runtime manifests. A
                // platform missing from the index is skipped silently, and a missing component is
                // only reported.
                List<string> runtimeKeys = new List<string>();
                runtimeKeys.Add("linux");
                runtimeKeys.Add("linux-i386");
                runtimeKeys.Add("mac-os");
                runtimeKeys.Add("windows-x64");
                runtimeKeys.Add("windows-x86");

                List<string> downloadKeys = new List<string>();
                downloadKeys.Add("java-runtime-alpha");
                downloadKeys.Add("java-runtime-beta");
                downloadKeys.Add("jre-legacy");

                // A cancel breaks both runtime loops in turn: the inner break returns here, and
                // this check breaks the outer loop.
                foreach (string runtime in runtimeKeys)
                {
                    //return to main and exit if cancellation pending
                    if (backgroundWorker.CancellationPending)
                    {
                        WasCancelled = true;
                        break;
                    }

                    if (javaRuntimeIndexDownload.ContainsKey(runtime))
                    {
                        JObject runtimeObject = (JObject)javaRuntimeIndexDownload[runtime];

                        foreach (string downloadkey in downloadKeys)
                        {
                            //return to main and exit if cancellation pending
                            if (backgroundWorker.CancellationPending)
                            {
                                WasCancelled = true;
                                break;
                            }

                            if (runtimeObject.ContainsKey(downloadkey))
                            {
                                JArray downloadKeyArray = (JArray)runtimeObject[downloadkey];

                                // Only the first entry of each component array is used.
                                if (downloadKeyArray.Count > 0)
                                {
                                    JObject downloadKeyObject = (JObject)downloadKeyArray[0];

                                    if (downloadKeyObject.ContainsKey("manifest"))
                                    {
                                        JObject manifestObject = (JObject)downloadKeyObject["manifest"];

                                        // The manifest itself is queued, then fetched again as a
                                        // string to read its file list.
                                        bool parsed = ParseDownloadItem(manifestObject);
                                        if (!parsed)
                                        {
                                            ReportProgress("Failed to parse javaRuntimeIndex->" + runtime + "->" + downloadkey + "->0->manifest");
                                            DidEncounterErrors = true;
                                        }

                                        if (manifestObject.ContainsKey("url"))
                                        {
                                            string manifestUrl = (string)manifestObject["url"];
                                            // Runtime manifests are held in memory only here; the
                                            // file was queued above, so the sync loop saves it.
                                            string manifestData = fileDownloader.Download(manifestUrl);

                                            // Uses JObject.Parse instead of DeserializeJSON, and
                                            // nested objects still come back as JObject.
                                            JObject manifestRoot = JObject.Parse(manifestData);

                                            if (manifestRoot.ContainsKey("files"))
                                            {
                                                JObject downloadFilesObject = (JObject)manifestRoot["files"];

                                                // Each runtime file may offer an lzma form and a raw
                                                // form, and both are queued when present. Entries
                                                // without downloads are skipped.
                                                foreach (var item in downloadFilesObject)
                                                {
                                                    string keyName = item.Key;
                                                    JObject runtimeFileObject = (JObject)item.Value;

                                                    if (runtimeFileObject.ContainsKey("downloads"))
                                                    {
                                                        JObject downloadObject = (JObject)runtimeFileObject["downloads"];

                                                        if (downloadObject.ContainsKey("lzma"))
                                                        {
                                                            JObject lzmaObject = (JObject)downloadObject["lzma"];
                                                            bool lzmaParsed = ParseDownloadItem(lzmaObject);
                                                            if (!lzmaParsed)
                                                            {
                                                                ReportProgress("Failed to parse files->" + keyName + "->downloads->lzma");
                                                                DidEncounterErrors = true;
                                                            }
                                                        }

                                                        if (downloadObject.ContainsKey("raw"))
                                                        {
                                                            JObject rawObject = (JObject)downloadObject["raw"];
                                                            bool rawParsed = ParseDownloadItem(rawObject);
                                                            if (!rawParsed)
                                                            {
                                                                ReportProgress("Failed to parse files->" + keyName + "->downloads->raw");
                                                                DidEncounterErrors = true;
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                ReportProgress("javaRuntimeIndex->" + runtime + "->" + downloadkey + "->0->manifest->files does not exist");
                                            }
                                        }
                                        else
                                        {
                                            ReportProgress("javaRuntimeIndex->" + runtime + "->" + downloadkey + "->0->manifest->url does not exist");
                                        }
                                    }
                                    else
                                    {
                                        ReportProgress("javaRuntimeIndex->" + runtime + "->" + downloadkey + "->0->manifest does not exist");
                                    }
                                }
                                else
                                {
                                    ReportProgress("javaRuntimeIndex->" + runtime + "->" + downloadkey + "->0 does not exist");
                                }
                            }
                            else
                            {
                                ReportProgress("javaRuntimeIndex->" + runtime + "->" + downloadkey + " does not exist");
                            }
                        }
                    }
                }

                //reset counters
                downloadBytesExpected = 0;
                // Both counters are zeroed before the sum below, so only this run's queue counts.
                // cachedBytesConfirmed keeps the value set by ResetVariables.
                downloadBytesCurrent = 0;

                //save download link dictionary
                string linkPath = CacheDirectory + @"\links " + cacheTimeStamp + ".txt";
                // One line per queued entry, with url, size and hash separated by tabs, in queue
                // order.
                StreamWriter linkWriter = new StreamWriter(linkPath);
                
                for (int i = 0; i < downloadLinkDictionary.Count; i++)
                {
                    Dictionary<string, string> downloadItem = downloadLinkDictionary[i];
                        
                    string url = downloadItem["url"];
                    string size = downloadItem["size"];
                    string hash = downloadItem["hash"];
                    
                    linkWriter.WriteLine(url + "\t" + size + "\t" + hash);
                    
                    long longSize = long.Parse(size);
                    // Example: entries of 100, 200 and 300 bytes give downloadBytesExpected = 600
                    // before any file is checked.
                    downloadBytesExpected += longSize;
                }
                // Written in full before any file is fetched, so it lists the whole queue even if
                // the sync loop is later cancelled.
                linkWriter.Close();
                ReportProgress("Saved all links to \"" + linkPath + "\"");

                //write new/changed files to disk
                for (int i = 0; i < downloadLinkDictionary.Count; i++)
                {
                    // Second pass over the same queue; each entry is checked and fetched in the
                    // order it was added.
                    Dictionary<string, string> downloadItem = downloadLinkDictionary[i];
                        
                    string url = downloadItem["url"];
                    string size = downloadItem["size"];
                    string hash = downloadItem["hash"];

                    long longSize = long.Parse(size);
                        
                    // The local path mirrors the URL, so the same URL maps to the same file in
                    // every run. That is what lets existing files be verified and skipped.
                    string path = CreateDownloadPathFromURL(url);
                    string dir = Path.GetDirectoryName(path);
                    // Created before the cancellation check, so a cancelled entry may still leave
                    // a new folder behind.
                    if (!Directory.Exists(dir))
                    {
                        Directory.CreateDirectory(dir);
                    }
                    
                    // A missing file counts as a mismatch and is fetched.
                    bool isHashMatch = false;
                    if (File.Exists(path))
                    {
                        isHashMatch = CompareFileHash(path, hash);
                    }
                    else
                    {
                        isHashMatch = false;
                    }
                
                    //return to main and exit if cancellation pending
                    if (backgroundWorker.CancellationPending)
                    {
                        // Polled after the hash check, so a cancel issued during a large hash
                        // waits for it to finish. A cancelled run leaves the remaining entries
                        // unchecked.
                        WasCancelled = true;
                        break;
                    }

                    if (!isHashMatch)
                    {
                        ReportProgress("Downloading '" + url + "'...");
                        // Overwrites any existing mismatched copy at the same path.
                        fileDownloader.Download(url, path);

                        // A download that does not match its SHA-1 is not kept, and the run ends
                        // with errors.
                        if (!CompareFileHash(path, hash))
                        {
                            File.Delete(path);
                            ReportProgress("ERROR: '" + url + "' does not match its SHA-1 " + hash);
                            DidEncounterErrors = true;
                            // Skips the byte counters for this entry; the loop continues with the
                            // next one.
                            continue;
                        }

                        // Counts only verified downloads. downloadBytesExpected is not reduced
                        // here, so expected minus current gives the bytes left. Example: with 400
                        // expected, fetching the 100-byte file brings current to 100, leaving 300.
                        downloadBytesCurrent += longSize;

                        WriteProgress("Downloaded '" + path + "'");
                    }
                    else
                    {
                        // Reported with the URL, and the WriteProgress call adds the local path to
                        // the log as well.
                        ReportProgress("Confirmed integrity of '" + url + "'");
                        WriteProgress("Confirmed integrity of '" + path + "'");

                        // Moves an intact file's size from expected to confirmed, so expected ends
                        // up as the total this run has to fetch.
                        downloadBytesExpected -= longSize;
                        cachedBytesConfirmed += longSize;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception outside the per-version catch ends the rest of the run with errors.
                DidEncounterErrors = true;
                // Shown from the worker thread. The modal box blocks the worker until it is
                // dismissed, so RunWorkerCompleted and DidFinishCaching wait for it. A null inner
                // exception adds nothing to the text.
                MessageBox.Show("Error caching Minecraft: " + ex.Message + System.Environment.NewLine + ex.InnerException, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        
        private string CreateDownloadPathFromURL(string url)
        {
            // IndexOf finds the first "://"; the start index is that position plus 3, and the
            // length is the rest of the string. Without a scheme IndexOf returns -1, so the first
            // two characters are dropped, and an empty URL throws.
            string subURLPath = url.Substring(url.IndexOf("://") + 3,url.Length - url.IndexOf("://") - 3).Replace("/",@"\");
            string fullURLPath = CacheDirectory + @"\" + subURLPath;

            // GetFullPath resolves any ".." segments, and the trailing separator stops a sibling
            // such as C:\cache2 from passing the prefix test for C:\cache. Trimming first keeps a
            // base given as C:\cache\ from ending with two separators.
            string basePath = Path.GetFullPath(CacheDirectory).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            // Example: with C:\cache as the base, a URL ending in host/../../x resolves to C:\x,
            // fails this test and throws. The comparison ignores case, matching how Windows treats
            // paths.
            if (!Path.GetFullPath(fullURLPath).StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Download path for '" + url + "' is outside the cache directory");

            return fullURLPath;
        }
    }
}
