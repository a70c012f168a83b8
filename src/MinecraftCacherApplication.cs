/*
 * Runs a system-tray application that downloads the game version manifest, hashes it with SHA-1
 * and starts a cache run whenever that hash differs from the one stored in the registry. The
 * constructor builds the tray menu and a ten-minute timer, loads settings, creates the cacher and
 * then runs one silent check. Timer ticks and the Check for Updates item go through
 * CheckForUpdates, while Cache Now starts or cancels a run directly. The cacher's begin and finish
 * events swap the tray icon and the Cache Now text. Two hash fields carry state across a run: the
 * latest hash is set when a check starts a run, and it is copied into the stored hash only when
 * the run finishes cleanly.
 */
using Microsoft.Win32;
using System;
using System.Windows.Forms;
using Newtonsoft.Json;

namespace Minecraft_Cacher
{
    public class MinecraftCacherApplication : ApplicationContext
    {
        private Form1 form1;
        private Form2 form2;
        private System.Windows.Forms.NotifyIcon notifyIcon;
        private System.Windows.Forms.ContextMenu contextMenu;
        private System.Windows.Forms.MenuItem contextMenuItemCheckForUpdates;
        private System.Windows.Forms.MenuItem contextMenuItemCacheNow;
        private System.Windows.Forms.MenuItem contextMenuItemSettings;
        private System.Windows.Forms.MenuItem contextMenuItemExit;
        private System.Windows.Forms.Timer updateTimer;

        public RegistryKeyEditor registryKeyEditor;
        public MinecraftCacher minecraftCacher;
        public string minecraftVersionManifestURL = "https://launchermeta.mojang.com/mc/game/version_manifest_v2.json";
        public string minecraftJavaManifestURL = "https://launchermeta.mojang.com/v1/products/java-runtime/2ec0cc96c44e5a76b9c8b7c39df7210883d12871/all.json";
        public string minecraftCacheDirectory = "";
        /// <summary>
        /// Hash of the manifest from the last clean run, read from and written to the registry;
        /// CheckForUpdates compares against this value.
        /// </summary>
        private string minecraftLastVersionManifestHash = "";
        /// <summary>
        /// Hash seen by the check that started the current or most recent run; DidFinishCaching
        /// copies it into the stored hash on success.
        /// </summary>
        private string minecraftLatestVersionManifestHash = "";
        /// <summary>
        /// Set before every Cache call and read by DidFinishCaching to decide whether to show a
        /// result popup.
        /// </summary>
        public bool ShowResult = false;

        public MinecraftCacherApplication()
        {
            form1 = new Form1(this);

            contextMenu = new System.Windows.Forms.ContextMenu();

            contextMenuItemCheckForUpdates = new System.Windows.Forms.MenuItem();
            contextMenuItemCheckForUpdates.Text = "&Check for Updates";
            contextMenuItemCheckForUpdates.Click += new EventHandler(contextMenuItemCheckForUpdates_Click);
            contextMenuItemCacheNow = new System.Windows.Forms.MenuItem();
            contextMenuItemCacheNow.Text = "&Cache Now";
            contextMenuItemCacheNow.Click += new System.EventHandler(contextMenuItemCacheNow_Click);
            contextMenuItemSettings = new System.Windows.Forms.MenuItem();
            contextMenuItemSettings.Text = "&Settings";
            contextMenuItemSettings.Click += new EventHandler(contextMenuItemSettings_Click);
            contextMenuItemExit = new System.Windows.Forms.MenuItem();
            contextMenuItemExit.Text = "E&xit";
            contextMenuItemExit.Click += new EventHandler(contextMenuItemExit_Click);

            contextMenu.MenuItems.Add(contextMenuItemCheckForUpdates);
            contextMenu.MenuItems.Add(contextMenuItemCacheNow);
            contextMenu.MenuItems.Add("-");
            contextMenu.MenuItems.Add(contextMenuItemSettings);
            contextMenu.MenuItems.Add(contextMenuItemExit);

            notifyIcon = new System.Windows.Forms.NotifyIcon();
            notifyIcon.Text = "Minecraft Cacher";
            notifyIcon.Icon = Properties.Resources.ingot_iron_16;
            notifyIcon.Visible = true;
            notifyIcon.ContextMenu = contextMenu;
            notifyIcon.DoubleClick += new EventHandler(notifyIcon_DoubleClick);

            updateTimer = new System.Windows.Forms.Timer();
            // 1000 ms * 60 * 10 = 600000 ms, so the timer fires every ten minutes.
            updateTimer.Interval = 1000 * 60 * 10;
            updateTimer.Tick += new System.EventHandler(updateTimer_Tick);
            updateTimer.Start();

            // Must exist before LoadSettings, which reads through it.
            registryKeyEditor = new RegistryKeyEditor(Microsoft.Win32.Registry.CurrentUser, "Software\\NorbeFen\\MinecraftCacher");

            // Runs before the cacher is built because the cacher takes the loaded cache directory.
            LoadSettings();

            try
            {
                minecraftCacher = new MinecraftCacher(minecraftCacheDirectory);
                minecraftCacher.DidBeginCaching += new EventHandler<DidBeginCachingArgs>(minecraftCacher_DidBeginCaching);
                minecraftCacher.DidReportProgress += new EventHandler<DidReportProgressArgs>(minecraftCacher_DidReportProgress);
                minecraftCacher.DidFinishCaching += new EventHandler<DidFinishCachingArgs>(minecraftCacher_DidFinishCaching);
            }
            catch (Exception e)
            {
                // If the cacher cannot be built, minecraftCacher stays null, and the update check
                // and the menu items that start or stop a run do nothing.
                ShowPopup("Fatal Exception Occurred", e.Message, -1);
            }


            CheckForUpdates(false);
        }

        public void LoadSettings()
        {
            // Passed to ReadKey together with the CacheDirectory key name; this is the user's
            // Desktop\MinecraftCacher folder.
            string path = Environment.ExpandEnvironmentVariables("%UserProfile%") + "\\Desktop\\MinecraftCacher";
            minecraftCacheDirectory = (string)registryKeyEditor.ReadKey("CacheDirectory", RegistryValueKind.String, path);
            minecraftLastVersionManifestHash = (string)registryKeyEditor.ReadKey("LastVersionManifestHash", RegistryValueKind.String, "");
            // Only seeds the latest hash while it is still empty, so a later call does not
            // overwrite a hash set by a check that started a run. At startup, a stored hash "A"
            // makes both fields "A".
            if (minecraftLatestVersionManifestHash == "")
            {
                minecraftLatestVersionManifestHash = minecraftLastVersionManifestHash;
            }
        }

        /// <summary>
        /// Persists the cache directory and the stored hash under the key opened in the
        /// constructor.
        /// </summary>
        public void SaveSettings()
        {
            registryKeyEditor.WriteKey("CacheDirectory", RegistryValueKind.String, minecraftCacheDirectory);
            registryKeyEditor.WriteKey("LastVersionManifestHash", RegistryValueKind.String, minecraftLastVersionManifestHash);
        }

        private void ShowPopup(string title, string message, int icon)
        {
            // Each call creates a new non-modal Form2 and replaces the form2 reference with it.
            form2 = new Form2(title, message, icon);
            form2.Show();
        }

        /// <summary>
        /// Downloads the manifest as a string, hashes it and compares the result with the stored
        /// hash. When displayResult is false, such as on timer ticks and at startup, it shows no
        /// popups, and any failure is caught and dropped.
        /// </summary>
        private void CheckForUpdates(bool displayResult)
        {
            try
            {
                FileDownloader fd = new FileDownloader();
                string dump = fd.Download(minecraftVersionManifestURL);

                SHA1Hash SHAManager = new SHA1Hash();
                string hash = SHAManager.HashString(dump);

                // Compares with the stored hash, not the latest one, so a failed run is retried.
                // If the stored hash is "A" and a run for "B" failed, the next tick still sees "B"
                // differ from "A" and caches again.
                if (hash != minecraftLastVersionManifestHash)
                {
                    if (displayResult)
                    {
                        ShowPopup("New Resources Detected", "The cache process will now download the new resources.", 1);
                    }

                    // A change seen while a run is already going is left to the next check, so
                    // that run's success records only the hash of the manifest it cached.
                    if (minecraftCacher.IsCaching == false)
                    {
                        minecraftLatestVersionManifestHash = hash;
                        // Timer-driven runs pass false here, so they finish without a popup.
                        ShowResult = displayResult;
                        minecraftCacher.Cache();
                    }
                }
                else
                {
                    if (displayResult)
                    {
                        ShowPopup("No Updates Found", "The version manifest has not changed since it was cached last time.", 0);
                    }
                }
            }
            catch (Exception e)
            {
                if (displayResult)
                {
                    ShowPopup("Update Check Failed", e.Message, -1);
                }
            }
        }

        private void notifyIcon_DoubleClick(object sender, EventArgs e)
        {
            if (form1.Visible == false)
            {
                form1.Show();
            }
        }

        private void contextMenuItemCheckForUpdates_Click(object sender, EventArgs e)
        {
            if (minecraftCacher == null)
                return;
            // Blocks a manual check while a run is active, so the check cannot reassign the latest
            // hash or ShowResult in the middle of that run.
            if (minecraftCacher.IsCaching == false)
            {
                CheckForUpdates(true);
            }
            else
            {
                ShowPopup("Cache In Progress", "The cache process is currently running.", 1);
            }
        }

        private void contextMenuItemCacheNow_Click(object sender, EventArgs e)
        {
            if (minecraftCacher == null)
                return;
            // Cache Now acts as a toggle: it starts a run when idle and cancels the active run
            // otherwise. A run started here leaves the latest hash untouched, so its clean finish
            // stores whatever hash the last check recorded.
            if (minecraftCacher.IsCaching == false)
            {
                ShowResult = true;
                minecraftCacher.Cache();
            }
            else
            {
                minecraftCacher.CancelCache();
            }
        }

        private void contextMenuItemSettings_Click(object sender, EventArgs e)
        {
            if (form1.Visible == false)
            {
                form1.Show();
            }
        }

        private void contextMenuItemExit_Click(object sender, EventArgs e)
        {
            // The tray icon is hidden first because Environment.Exit ends the process at once,
            // without further cleanup of the form code.
            notifyIcon.Visible = false;
            Environment.Exit(0);
        }

        private void updateTimer_Tick(object sender, EventArgs e)
        {
            // Runs the same silent check as at startup every ten minutes, whether or not a run is
            // active.
            CheckForUpdates(false);
        }

        private void minecraftCacher_DidBeginCaching(object sender, EventArgs e)
        {
            // The gold icon and the Stop Caching label mark a running cache until DidFinishCaching
            // restores them.
            notifyIcon.Icon = Properties.Resources.ingot_gold_16;
            contextMenuItemCacheNow.Text = "Stop Caching";
        }

        private void minecraftCacher_DidReportProgress(object sender, DidReportProgressArgs e)
        {
        }

        private void minecraftCacher_DidFinishCaching(object sender, DidFinishCachingArgs e)
        {
            // Restores the idle icon and label for every finish, including cancelled or failed
            // runs.
            notifyIcon.Icon = Properties.Resources.ingot_iron_16;
            contextMenuItemCacheNow.Text = "Cache Now";

            // The hash is promoted to "last seen" and persisted only when a run finishes
            // uncancelled and without errors, reported or quiet, so a failed or cancelled run is
            // retried on the next check.
            if (minecraftCacher.WasCancelled == false && minecraftCacher.DidEncounterErrors == false)
            {
                minecraftLastVersionManifestHash = minecraftLatestVersionManifestHash;
                SaveSettings();
            }

            // Only runs started from the menu report their result.
            if (ShowResult)
            {
                // Cancellation is checked first, so a cancelled run that also hit errors reports
                // Cache Cancelled.
                if (minecraftCacher.WasCancelled == false)
                {
                    if (minecraftCacher.DidEncounterErrors == false)
                    {
                        ShowPopup("Cache Successful", "The cache process completed successfully.", 1);
                    }
                    else
                    {
                        ShowPopup("Cache Incomplete", "Encountered errors while running the cache process. Please check logs.", -1);
                    }
                }
                else
                {
                    ShowPopup("Cache Cancelled", "Cancelled the cache process.", 0);
                }
            }
        }
    }
}
