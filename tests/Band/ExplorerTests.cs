using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

namespace Tests.Band
{
    /// <summary>
    /// The band in the Explorer stand-in, started as the README starts it, on the volumes of the test
    /// service; what the band did is read from its trace.
    /// </summary>
    [Collection("service")]
    public class ExplorerTests : Tests.Gateway.ServiceClient
    {
        public ExplorerTests(Tests.Gateway.ServiceFixture service) : base(service)
        {
        }

        /// <summary>
        /// Runs the Explorer stand-in on the folder until its trace shows the text, or 30 seconds; then, if
        /// given, runs the action and waits until the text shows once more.
        /// </summary>
        static string Explore(string folder, string until, Action then = null)
        {
            string bin = Path.GetDirectoryName(typeof(ExplorerTests).Assembly.Location);
            ProcessStartInfo start = new ProcessStartInfo("mono", "ExplorerHost.exe \"" + folder + "\"");
            start.WorkingDirectory = Path.Combine(bin, "..", "ExplorerHost");
            start.UseShellExecute = false;
            start.RedirectStandardError = true;
            start.EnvironmentVariables["MONO_TRACE_LISTENER"] = "Console.Error";
            StringBuilder trace = new StringBuilder();
            Func<string> read = () => { lock (trace) return trace.ToString(); };
            using (Process explorer = Process.Start(start))
            {
                explorer.ErrorDataReceived += (sender, line) => { lock (trace) trace.AppendLine(line.Data); };
                explorer.BeginErrorReadLine();
                for (int i = 0; i < 300 && !read().Contains(until); i++)
                    Thread.Sleep(100);
                if (then != null)
                {
                    then();
                    for (int i = 0; i < 300 && read().Split(new[] { until }, StringSplitOptions.None).Length < 3; i++)
                        Thread.Sleep(100);
                }
                explorer.Kill();
                explorer.WaitForExit();
            }
            return read();
        }

        [Fact]
        public void TheBandAttachesAndFollowsTheWindowAsFarAsLinuxPathsLetIt()
        {
            string error = null, mountPoint = null;
            Directory.CreateDirectory(Path.Combine(m_service.Volume("D"), "docs"));
            Assert.True(m_gateway.CreateSnapshot("D", ref error), error);
            Tests.Gateway.ServiceFixture.Eventually(() => PointsInTime("D").Count > 0);
            Assert.True(m_gateway.MountPointInTime("D", PointsInTime("D").Count - 1, ref mountPoint, ref error), error);

            // A snapshot's folder names its drive (D$/@GMT-...): the band asks for the activation
            // state (refused by the licence stand-in: Unknown, which the band reads as NotActivated)
            // and for the drive's history, then computes the folder's present path. That is where
            // Linux stops it: below the mount point the path keeps no drive, so it is no URI.
            // A snapshot taken meanwhile reaches the band through its PointInTimeListener: it reads the
            // history again, and stops at the same place.
            string trace = Explore(mountPoint + "/docs", "Cannot read docs as a URI",
                () => Assert.True(m_gateway.CreateSnapshot("D", ref error), error));
            Assert.Contains("ActivationState is Unknown", trace);
            Assert.Contains("Explorer Path is file://" + mountPoint + "/docs", trace);
            Assert.Equal(3, trace.Split(new[] { "Cannot read docs as a URI" }, StringSplitOptions.None).Length);

            // A plain Linux folder has no drive letter for the band's path code: the bar is emptied.
            Directory.CreateDirectory(Path.Combine(m_service.Volume("C"), "docs"));
            trace = Explore(Path.Combine(m_service.Volume("C"), "docs"), "EnableSelectionDelegatesProxy");
            Assert.Contains("Setting time index to 0", trace);
            Assert.DoesNotContain("Explorer Path is", trace);
        }
    }
}
