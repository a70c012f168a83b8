using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Minecraft_Cacher.Tests
{
    /// <summary>
    /// Drives the application as Program starts it, through its tray menu: 0 Check for Updates,
    /// 1 Cache Now (Stop Caching during a run), 3 Settings.
    /// </summary>
    public class MinecraftCacherApplicationTests
    {
        static RegistryKeyEditor Settings()
        {
            return new RegistryKeyEditor(Registry.CurrentUser, "Software\\NorbeFen\\MinecraftCacher");
        }

        static string LastHash()
        {
            return (string)Settings().ReadKey("LastVersionManifestHash", RegistryValueKind.String, "");
        }

        static object Field(MinecraftCacherApplication app, string name)
        {
            return typeof(MinecraftCacherApplication).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(app);
        }

        static MenuItem Item(MinecraftCacherApplication app, int index)
        {
            return ((NotifyIcon)Field(app, "notifyIcon")).ContextMenu.MenuItems[index];
        }

        static void Idle(MinecraftCacherApplication app)
        {
            Ui.Pump(() => !app.minecraftCacher.backgroundWorker.IsBusy);
        }

        /// <summary>
        /// Starts the application on the sample's cache folder, lets its startup check end and
        /// points its URLs at the sample.
        /// </summary>
        static MinecraftCacherApplication Start(Sample sample)
        {
            Settings().WriteKey("CacheDirectory", RegistryValueKind.String, sample.Cache);
            MinecraftCacherApplication app = new MinecraftCacherApplication();
            Idle(app);
            app.minecraftVersionManifestURL = sample.ManifestUrl;
            app.minecraftCacher.VersionManifestURL = sample.ManifestUrl;
            app.minecraftCacher.JavaManifestURL = sample.JavaUrl;
            return app;
        }

        static string Hash(string manifest)
        {
            return Downloads.Sha1(Encoding.UTF8.GetBytes(manifest)).ToUpper();
        }

        [Fact]
        public void CheckForUpdatesCachesAChangedManifestAndRecordsItsHash()
        {
            Ui.Run(() =>
            {
                using (Sample sample = new Sample())
                {
                    MinecraftCacherApplication app = Start(sample);
                    Item(app, 0).PerformClick();
                    Idle(app);
                    Assert.Equal(new[] { "New Resources Detected", "Cache Successful" }, Ui.Popups());
                    Assert.Equal(Hash(sample.ServeManifest()), LastHash());

                    Item(app, 0).PerformClick();
                    Assert.Equal("No Updates Found", Ui.Popups().Last());
                }
            });
        }

        [Fact]
        public void AQuietCheckThatSucceedsRecordsTheHash()
        {
            Ui.Run(() =>
            {
                using (Sample sample = new Sample())
                {
                    MinecraftCacherApplication app = Start(sample);
                    string hash = Hash(sample.ServeManifest());
                    Timer updateTimer = (Timer)Field(app, "updateTimer");
                    updateTimer.Interval = 10;
                    Ui.Pump(() => LastHash() == hash);
                    updateTimer.Stop();
                    Assert.Empty(Ui.Popups());
                }
            });
        }

        [Fact]
        public void ARunWithErrorsIsIncompleteAndKeepsTheOldHash()
        {
            Ui.Run(() =>
            {
                using (Sample sample = new Sample())
                {
                    ((JObject)sample.Versions[0]).Remove("sha1");
                    sample.ServeManifest();
                    MinecraftCacherApplication app = Start(sample);
                    string oldHash = LastHash();
                    Item(app, 0).PerformClick();
                    Idle(app);
                    Assert.Equal("Cache Incomplete", Ui.Popups().Last());
                    Assert.Equal(oldHash, LastHash());
                }
            });
        }

        [Fact]
        public void StopCachingEndsCancelledAndKeepsTheOldHash()
        {
            Ui.Run(() =>
            {
                using (Sample sample = new Sample())
                {
                    sample.Hosts.HeldPath = "a.json";
                    MinecraftCacherApplication app = Start(sample);
                    string oldHash = LastHash();
                    Item(app, 0).PerformClick();
                    Ui.Pump(() => sample.Hosts.Held.WaitOne(0));
                    Assert.Equal("Stop Caching", Item(app, 1).Text);
                    Item(app, 1).PerformClick();
                    sample.Hosts.Release.Set();
                    Idle(app);
                    Assert.Equal("Cache Cancelled", Ui.Popups().Last());
                    Assert.Equal("Cache Now", Item(app, 1).Text);
                    Assert.Equal(oldHash, LastHash());
                }
            });
        }

        [Fact]
        public void AnUnreachableManifestDoesNotEndAsSuccessful()
        {
            Ui.Run(() =>
            {
                using (Sample sample = new Sample())
                {
                    MinecraftCacherApplication app = Start(sample);
                    app.minecraftCacher.VersionManifestURL = "http://127.0.0.1:" + Downloads.FreePort() + "/manifest.json";
                    // A cache folder that is not there yet is made for the run's log.
                    app.minecraftCacher.CacheDirectory = Path.Combine(sample.Cache, "new");
                    Item(app, 1).PerformClick();
                    Idle(app);
                    Assert.Equal(new[] { "Cache Incomplete" }, Ui.Popups());
                    Assert.Single(Directory.GetFiles(app.minecraftCacher.CacheDirectory, "log *.txt"));
                }
            });
        }

        [Fact]
        public void ASettingOfAnotherKindReadsBackAsStored()
        {
            RegistryKeyEditor editor = new RegistryKeyEditor(Registry.CurrentUser, "Software\\NorbeFen\\MinecraftCacherTests");
            try
            {
                Assert.Equal("5", editor.ReadKey("Count", RegistryValueKind.DWord, "5"));
                Assert.Equal(5, editor.ReadKey("Count", RegistryValueKind.DWord, "5"));
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKeyTree("Software\\NorbeFen\\MinecraftCacherTests");
            }
        }

        [Fact]
        public void SettingsSavesTheCacheFolderAndRefusesAnEmptyOne()
        {
            Ui.Run(() =>
            {
                using (Sample sample = new Sample())
                {
                    MinecraftCacherApplication app = Start(sample);
                    Item(app, 3).PerformClick();
                    Form1 settings = Application.OpenForms.OfType<Form1>().Single();
                    TextBox folderBox = (TextBox)settings.Controls.Find("textBoxCacheDirectory", true).Single();
                    Button saveButton = (Button)settings.Controls.Find("buttonSave", true).Single();
                    Assert.Equal(sample.Cache, folderBox.Text);

                    string folder = Path.Combine(sample.Cache, "other");
                    folderBox.Text = folder;
                    saveButton.PerformClick();
                    Assert.False(settings.Visible);
                    Assert.Equal(folder, Settings().ReadKey("CacheDirectory", RegistryValueKind.String, ""));
                    Assert.Equal(folder, app.minecraftCacher.CacheDirectory);

                    Item(app, 3).PerformClick();
                    Assert.Equal(folder, folderBox.Text);
                    folderBox.Text = "";
                    saveButton.PerformClick();
                    Assert.True(settings.Visible);
                    Assert.NotEqual("", settings.Controls.Find("labelMessage", true).Single().Text);
                    Assert.Equal(folder, Settings().ReadKey("CacheDirectory", RegistryValueKind.String, ""));
                    Assert.Equal(folder, app.minecraftCacher.CacheDirectory);

                    // Closing only hides the window, and it opens again with the saved folder.
                    settings.Close();
                    Assert.False(settings.Visible);
                    Item(app, 3).PerformClick();
                    Assert.Equal(folder, folderBox.Text);
                }
            });
        }
    }
}
