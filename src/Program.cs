using System;
using System.Windows.Forms;

namespace Minecraft_Cacher
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new MinecraftCacherApplication());
        }
    }
}
