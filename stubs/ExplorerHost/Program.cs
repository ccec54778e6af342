// Stand-in for Windows Explorer (see ExplorerWindow.cs): starts the window on a folder.
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ExplorerHost
{
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            // Mono's net.tcp listener hangs connections that open at once before it has served a
            // first one, and the band opens several: one call goes first.
            new TimeTraveler.TimeGateway().GetMountPoint(null, 0, null);
            ExplorerWindow window = new ExplorerWindow(args.Length > 0 ? args[0] : Environment.CurrentDirectory);
            // Windows (since Vista) writes window captions in black, and the band's configuration window
            // writes its texts in that colour on white; Mono's theme, set up with the first window, has
            // the white of Windows' classic theme.
            int[] colors = (int[])typeof(System.Drawing.Color).Assembly.GetType("System.Drawing.KnownColorTable")
                .GetField("s_colorTable", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).GetValue(null);
            colors[(int)System.Drawing.KnownColor.ActiveCaptionText] = System.Drawing.Color.Black.ToArgb();
            // Windows keeps the machine's file types in HKEY_CLASSES_ROOT (the band's extension picker
            // lists them); Mono's registry has none, so those of the system's MIME types are written once.
            if (!Registry.ClassesRoot.GetSubKeyNames().Any(key => key.StartsWith(".")) && File.Exists("/etc/mime.types"))
                foreach (string[] type in File.ReadLines("/etc/mime.types").Where(line => !line.StartsWith("#"))
                    .Select(line => line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)).Where(type => type.Length > 1))
                {
                    string name = type[0].Replace('/', '.');
                    Registry.ClassesRoot.CreateSubKey(name).SetValue("", type[0]);
                    foreach (string extension in type.Skip(1))
                        Registry.ClassesRoot.CreateSubKey("." + extension).SetValue("", name);
                }
            Application.Run(window);
        }
    }
}
