using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.ServiceModel;
using System.Threading;
using TimeInformation;
using Xunit;

namespace Tests.Gateway
{
    /// <summary>
    /// Starts TimeInformationService the way the README does (mono-service in a working directory,
    /// the VSS stand-in serving volume directories), and connects to its gateway. A volume X is the
    /// directory "X:\" in the working directory, where the service's own watchers look for it.
    /// </summary>
    public class ServiceFixture : IDisposable
    {
        public const string InstallPath = @"C:\Program Files\Bears on the Loose\TimeTraveler";
        public readonly string Run = Path.Combine(Path.GetTempPath(), "timetraveler-" + Guid.NewGuid().ToString("N"));
        readonly string[] m_volumes;
        ChannelFactory<ITimeGateway> m_factory;

        public ServiceFixture() : this("C", "D", "E")
        {
        }

        protected ServiceFixture(params string[] volumes)
        {
            m_volumes = volumes;
            foreach (string letter in volumes)
                Directory.CreateDirectory(Volume(letter));
            string bin = Path.GetDirectoryName(typeof(TimeGatewayService).Assembly.Location);
            File.Copy(Path.Combine(bin, "RuleSetGeneral.xml"), RunFile(InstallPath + @"\RuleSetGeneral.xml"));
            Start();
        }

        public string Volume(string letter) { return Path.Combine(Run, letter + @":\"); }
        public string RunFile(string name) { return Path.Combine(Run, name); }
        public ITimeGateway Gateway { get; private set; }

        public void Start()
        {
            string bin = Path.GetDirectoryName(typeof(TimeGatewayService).Assembly.Location);
            ProcessStartInfo start = new ProcessStartInfo("mono-service",
                "-l:\"" + RunFile("service.lock") + "\" -d:\"" + Run + "\" \"" + Path.Combine(bin, "TimeInformationService.exe") + "\"");
            start.UseShellExecute = false;
            start.WorkingDirectory = Run;
            start.EnvironmentVariables["TIMETRAVELER_VOLUMES"] = string.Join(";", m_volumes.Select(v => v + "=" + Volume(v)));
            start.EnvironmentVariables["TIMETRAVELER_SHARES"] = @"Documents=C:\Users\Documents;Music=D:\Music";
            start.EnvironmentVariables["TIMETRAVELER_SERVICE_STATUS"] = RunFile("status");
            Process.Start(start).WaitForExit();

            for (int i = 0; i < 300 && !Listening(); i++)
                Thread.Sleep(100);
            m_factory = new ChannelFactory<ITimeGateway>(new NetTcpBinding(SecurityMode.Transport),
                "net.tcp://localhost:8000/TimeGatewayService");
            Gateway = m_factory.CreateChannel();
            // Mono's net.tcp listener hangs connections that open at once before its first one has
            // been served; the band opens several, so one call goes first.
            Gateway.GetMountPoint();
        }

        public void Stop()
        {
            m_factory.Abort();
            Process service = Process.GetProcessById(int.Parse(File.ReadAllText(RunFile("service.lock")).Trim()));
            Process.Start("kill", service.Id.ToString()).WaitForExit();
            service.WaitForExit(60000);
            for (int i = 0; i < 100 && Listening(); i++)
                Thread.Sleep(100);
        }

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

        /// <summary>
        /// Waits until the condition holds (the service learns of changes through its watchers). Asks
        /// once a second: asked more often, the service's calls can keep its file watchers from
        /// refreshing the snapshot cache (they wait at most 5 seconds for its lock).
        /// </summary>
        public static void Eventually(Func<bool> condition, int seconds = 20)
        {
            for (int i = 0; i < seconds && !condition(); i++)
                Thread.Sleep(1000);
            Assert.True(condition());
        }

        public void Dispose()
        {
            Stop();
            // Files can still be written in the working directory as the service stops.
            for (int i = 0; ; i++)
            {
                try
                {
                    Directory.Delete(Run, true);
                    return;
                }
                catch (IOException) when (i < 10)
                {
                    Thread.Sleep(500);
                }
            }
        }
    }

    /// <summary>Calls on the gateway that the tests share.</summary>
    public abstract class ServiceClient
    {
        protected readonly ServiceFixture m_service;

        protected ServiceClient(ServiceFixture service)
        {
            m_service = service;
        }

        protected ITimeGateway m_gateway { get { return m_service.Gateway; } }

        protected VolumeInformation Volume(string letter)
        {
            List<VolumeInformation> volumes = null;
            string error = null;
            Assert.True(m_gateway.GetVolumeInformation(ref volumes, ref error), error);
            return volumes.Single(v => v.m_driveLetter == letter);
        }

        protected List<WcfSnapshotInformation> Snapshots(string letter)
        {
            List<WcfSnapshotInformation> snapshots = null;
            string error = null;
            Assert.True(m_gateway.GetVolumeSnapshots(Volume(letter).m_name, ref snapshots, ref error), error);
            return snapshots;
        }

        protected ArrayList PointsInTime(string drive)
        {
            ArrayList points = null;
            string error = null;
            Assert.True(m_gateway.GetPointsInTime(drive, ref points, ref error), error);
            return points;
        }

        protected global::Versioning.RuleSets GetVersioningInfo()
        {
            MemoryStream stream;
            m_gateway.GetVersioningInfo(out stream);
            return (global::Versioning.RuleSets)new System.Xml.Serialization.XmlSerializer(typeof(global::Versioning.RuleSets)).Deserialize(stream);
        }

        protected void Write(string letter, string name, string text)
        {
            File.WriteAllText(Path.Combine(m_service.Volume(letter), name), text);
        }
    }

    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }
}
