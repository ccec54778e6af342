// Stand-in for Windows Explorer (see ExplorerWindow.cs): starts the window on a folder.
using System;
using System.Windows.Forms;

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
            Application.Run(new ExplorerWindow(args.Length > 0 ? args[0] : Environment.CurrentDirectory));
        }
    }
}
