using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.ServiceModel;
using System.Threading;
using TimeInformation;
using Xunit;

namespace Tests.Gateway
{
    /// <summary>
    /// Starts TimeInformationService the way the README does (mono-service in a working directory, with
    /// the VSS stand-in serving the volume directories C, D and E), and connects to its gateway.
    /// </summary>
    public class ServiceFixture : IDisposable
    {
        public const string InstallPath = @"C:\Program Files\Bears on the Loose\TimeTraveler";
        public readonly string Root = Path.Combine(Path.GetTempPath(), "timetraveler-" + Guid.NewGuid().ToString("N"));
        public string Run { get { return Path.Combine(Root, "run"); } }
        public string Volume(string letter) { return Path.Combine(Root, letter); }
        public string RunFile(string name) { return Path.Combine(Run, name); }

        public ServiceFixture()
        {
            Directory.CreateDirectory(Run);
            Directory.CreateDirectory(Volume("C"));
            Directory.CreateDirectory(Volume("D"));
            Directory.CreateDirectory(Volume("E"));
            string bin = Path.GetDirectoryName(typeof(TimeGatewayService).Assembly.Location);
            File.Copy(Path.Combine(bin, "RuleSetGeneral.xml"), RunFile(InstallPath + @"\RuleSetGeneral.xml"));

            ProcessStartInfo start = new ProcessStartInfo("mono-service",
                "-l:\"" + RunFile("service.lock") + "\" -d:\"" + Run + "\" \"" + Path.Combine(bin, "TimeInformationService.exe") + "\"");
            start.UseShellExecute = false;
            start.WorkingDirectory = Run;
            start.EnvironmentVariables["TIMETRAVELER_VOLUMES"] = "C=" + Volume("C") + ";D=" + Volume("D") + ";E=" + Volume("E");
            start.EnvironmentVariables["TIMETRAVELER_SHARES"] = @"Documents=C:\Users\Documents;Music=D:\Music";
            start.EnvironmentVariables["TIMETRAVELER_SERVICE_STATUS"] = RunFile("status");
            Process.Start(start).WaitForExit();

            for (int i = 0; i < 300 && !Listening(); i++)
                Thread.Sleep(100);
            Gateway = new ChannelFactory<ITimeGateway>(new NetTcpBinding(SecurityMode.Transport),
                "net.tcp://localhost:8000/TimeGatewayService").CreateChannel();
        }

        public ITimeGateway Gateway { get; private set; }

        static bool Listening()
        {
            try
            {
                using (TcpClient client = new TcpClient("localhost", 8000))
                    return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        /// <summary>Waits until the condition holds (the service learns of snapshots through its watchers).</summary>
        public static void Eventually(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++)
                Thread.Sleep(200);
            Assert.True(condition());
        }

        public void Dispose()
        {
            ((IDisposable)Gateway).Dispose();
            Process service = Process.GetProcessById(int.Parse(File.ReadAllText(RunFile("service.lock")).Trim()));
            Process.Start("kill", service.Id.ToString()).WaitForExit();
            service.WaitForExit(20000);
            Directory.Delete(Root, true);
        }
    }

    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }
}
