using System.Drawing;
using System.Windows.Forms;

namespace Minecraft_Cacher
{
    /// <summary>
    /// The Settings window. The application keeps one and shows it again, so closing it only
    /// hides it.
    /// </summary>
    public class Form1 : Form
    {
        private MinecraftCacherApplication cacherApplication;
        private TextBox textBoxCacheDirectory;
        private Label labelMessage;

        public Form1(MinecraftCacherApplication CacherApplication)
        {
            cacherApplication = CacherApplication;

            Text = "Minecraft Cacher Settings";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(460, 100);

            Label labelCacheDirectory = new Label();
            labelCacheDirectory.Text = "Cache folder:";
            labelCacheDirectory.Bounds = new Rectangle(12, 15, 80, 20);

            textBoxCacheDirectory = new TextBox();
            textBoxCacheDirectory.Name = "textBoxCacheDirectory";
            textBoxCacheDirectory.Bounds = new Rectangle(95, 12, 270, 20);

            Button buttonBrowse = new Button();
            buttonBrowse.Text = "Browse...";
            buttonBrowse.Bounds = new Rectangle(373, 11, 75, 23);
            buttonBrowse.Click += buttonBrowse_Click;

            labelMessage = new Label();
            labelMessage.Name = "labelMessage";
            labelMessage.Bounds = new Rectangle(12, 45, 436, 20);

            Button buttonSave = new Button();
            buttonSave.Name = "buttonSave";
            buttonSave.Text = "Save";
            buttonSave.Bounds = new Rectangle(373, 68, 75, 23);
            buttonSave.Click += buttonSave_Click;
            AcceptButton = buttonSave;

            Controls.Add(labelCacheDirectory);
            Controls.Add(textBoxCacheDirectory);
            Controls.Add(buttonBrowse);
            Controls.Add(labelMessage);
            Controls.Add(buttonSave);

            VisibleChanged += Form1_VisibleChanged;
            FormClosing += Form1_FormClosing;
        }

        private void Form1_VisibleChanged(object sender, System.EventArgs e)
        {
            // Each time the window opens it shows the folder in use.
            if (Visible)
            {
                textBoxCacheDirectory.Text = cacherApplication.minecraftCacheDirectory;
                labelMessage.Text = "";
            }
        }

        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
            }
        }

        private void buttonBrowse_Click(object sender, System.EventArgs e)
        {
            using (FolderBrowserDialog folderBrowserDialog = new FolderBrowserDialog())
            {
                folderBrowserDialog.SelectedPath = textBoxCacheDirectory.Text;
                if (folderBrowserDialog.ShowDialog(this) == DialogResult.OK)
                {
                    textBoxCacheDirectory.Text = folderBrowserDialog.SelectedPath;
                }
            }
        }

        private void buttonSave_Click(object sender, System.EventArgs e)
        {
            string path = textBoxCacheDirectory.Text.Trim();

            // MinecraftCacher refuses an empty cache path, so an empty folder is not saved.
            if (path == "")
            {
                labelMessage.Text = "The cache folder cannot be empty.";
                return;
            }

            cacherApplication.minecraftCacheDirectory = path;
            if (cacherApplication.minecraftCacher != null)
                cacherApplication.minecraftCacher.CacheDirectory = path;
            cacherApplication.SaveSettings();
            Hide();
        }
    }
}
