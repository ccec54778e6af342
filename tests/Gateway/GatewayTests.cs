using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using TimeInformation;
using Xunit;
using Trigger = TimeInformation.WcfSnapshotInformation.TriggerType;

namespace Tests.Gateway
{
    [Collection("service")]
    public class GatewayTests : ServiceClient
    {
        public GatewayTests(ServiceFixture service) : base(service)
        {
        }

        [Fact]
        public void TheServiceStartsItsPartsAndReportsRunning()
        {
            Assert.Equal("RUNNING", File.ReadAllText(m_service.RunFile("status")).Trim());
            ServiceFixture.Eventually(() => File.Exists(m_service.RunFile(ServiceFixture.InstallPath + @"\Schedule.xml")) ||
                File.ReadAllText(m_service.RunFile(ServiceFixture.InstallPath + @"\TimeInformationService.log")).Contains("Entering Scheduler::Run()"));
            string log = File.ReadAllText(m_service.RunFile(ServiceFixture.InstallPath + @"\TimeInformationService.log"));
            Assert.Contains("Starting PiT generator", log);
            Assert.Contains("Starting Statistics", log);
            Assert.Contains("Failed to get activation state: The activation server refused the request.", log);
        }

        [Fact]
        public void PointsInTimeFollowTheSnapshotsOfADrive()
        {
            int before = PointsInTime("C").Count;
            ulong count = Volume("C").m_numberOfShadowCopies;
            string error = null;
            Assert.True(m_gateway.CreateSnapshot("C", ref error), error);
            // The new snapshot is listed at once, and counted in the volume's information.
            Assert.Equal(before + 1, PointsInTime("C").Count);
            Assert.Equal(count + 1, Volume("C").m_numberOfShadowCopies);
            Assert.True(m_gateway.CreateSnapshot(@"C:\", ref error), error);
            ServiceFixture.Eventually(() => PointsInTime("C").Count == before + 2);
            ArrayList points = PointsInTime("C");
            Assert.True((DateTime)points[points.Count - 2] <= (DateTime)points[points.Count - 1]);
            Assert.Equal(before + 2, m_gateway.GetNumberOfPointsInTime("C"));
            Assert.False(m_gateway.GetPointsInTime("Q", ref points, ref error));
        }

        [Fact]
        public void APointInTimeIsMountedByIndexAndByTimeThenUnmounted()
        {
            string error = null, mountPoint = null;
            Write("D", "mounted.txt", "then");
            Assert.True(m_gateway.CreateSnapshot("D", ref error), error);
            Write("D", "mounted.txt", "now");
            ServiceFixture.Eventually(() => PointsInTime("D").Count > 0);
            ArrayList points = PointsInTime("D");
            DateTime last = (DateTime)points[points.Count - 1];

            Assert.True(m_gateway.MountPointInTime("D", points.Count - 1, ref mountPoint, ref error), error);
            Assert.EndsWith("D$/@GMT-" + last.ToUniversalTime().ToString("yyyy.MM.dd-HH.mm.ss"), mountPoint);
            Assert.Equal("then", File.ReadAllText(Path.Combine(mountPoint, "mounted.txt")));
            Assert.Equal(mountPoint, m_gateway.GetMountPoint());

            string byTime = null;
            Assert.True(m_gateway.MountTime("D", last.ToFileTime(), ref byTime, ref error), error);
            Assert.Equal(mountPoint, byTime);
            m_gateway.DeleteMountPoint();
            Assert.Equal("", m_gateway.GetMountPoint());
            Assert.False(Directory.Exists(mountPoint));

            Assert.False(m_gateway.MountPointInTime("D", points.Count + 5, ref mountPoint, ref error));
            Assert.Contains("no point in time", error);
        }

        [Fact]
        public void VolumeInformationShowsShadowStorageAndItsMaximumCanBeSet()
        {
            VolumeInformation c = Volume("C"), d = Volume("D");
            Assert.StartsWith(@"\\?\Volume{", c.m_name);
            Assert.NotEqual(c.m_name, d.m_name);
            Assert.True(c.m_volumeSize > c.m_freeSpaceAvailable);

            string error = null;
            Assert.True(m_gateway.SetVolumeDiffAreaSize(c.m_name, c.m_diffAreaName, 123456789, ref error), error);
            Assert.Equal(123456789, Volume("C").m_maxForShadowCopiesSize);
            Assert.False(m_gateway.SetVolumeDiffAreaSize(@"\\?\Volume{nothing}\", "", 1, ref error));
            List<WcfSnapshotInformation> none = null;
            Assert.False(m_gateway.GetVolumeSnapshots(@"\\?\Volume{nothing}\", ref none, ref error));
            Assert.Contains(@"Volume{nothing}", error);

            Write("C", "storage.txt", new string('x', 5000));
            Assert.True(m_gateway.CreateSnapshot("C", ref error), error);
            Assert.True(m_gateway.SetVolumeDiffAreaSize(c.m_name, c.m_diffAreaName, 123456789, ref error), error);
            VolumeInformation after = Volume("C");
            Assert.True(after.m_occupiedByShadowCopiesSize >= 5000);
            Assert.Equal((ulong)Snapshots("C").Count, after.m_numberOfShadowCopies);
            // A volume with no snapshot (E gets one only from a restore point) lists none.
            uint deleted = 0;
            foreach (WcfSnapshotInformation snapshot in Snapshots("E"))
                Assert.True(m_gateway.DeleteSnapshot(snapshot.m_snapshotId, ref deleted, ref error), error);
            Assert.Empty(Snapshots("E"));
            Assert.Empty(PointsInTime("E"));
            Assert.Equal(0ul, Volume("E").m_numberOfShadowCopies);
        }

        [Fact]
        public void SnapshotsCarryTheirTriggerAndRule()
        {
            string error = null;
            Assert.True(m_gateway.CreateSnapshotWithMeta(@"D:\", Trigger.UserRequest, "Before the holidays", ref error), error);
            ServiceFixture.Eventually(() => Snapshots("D").Any(s => s.m_rule == "Before the holidays"));
            Assert.Equal(Trigger.UserRequest, Snapshots("D").Single(s => s.m_rule == "Before the holidays").m_triggerType);
        }

        [Fact]
        public void SnapshotsAreDeletedAndAnUnknownIdIsReported()
        {
            string error = null;
            Assert.True(m_gateway.CreateSnapshotWithMeta("C", Trigger.UserRequest, "To delete", ref error), error);
            ServiceFixture.Eventually(() => Snapshots("C").Any(s => s.m_rule == "To delete"));
            string id = Snapshots("C").Single(s => s.m_rule == "To delete").m_snapshotId;

            uint deleted = 0;
            Assert.True(m_gateway.DeleteSnapshot(id, ref deleted, ref error), error);
            Assert.Equal(1u, deleted);
            Assert.DoesNotContain(Snapshots("C"), s => s.m_snapshotId == id);
            Assert.False(m_gateway.DeleteSnapshot(id, ref deleted, ref error));
            Assert.Contains("not found", error);
        }

        [Fact]
        public void TheSystemIsRestoredToARestorePoint()
        {
            string error = null;
            Write("C", "settings.ini", "before");
            Assert.True(m_gateway.CreateRestorePoint("Before new settings", ref error), error);
            Write("C", "settings.ini", "after");
            Write("C", "added.ini", "new");
            // The restore point's snapshots are matched to it by time: trigger, description and sequence.
            ServiceFixture.Eventually(() => Snapshots("C").Any(s => s.m_rule == "Before new settings"));
            WcfSnapshotInformation restorePoint = Snapshots("C").Single(s => s.m_rule == "Before new settings");
            Assert.Equal(Trigger.SystemEvent, restorePoint.m_triggerType);
            Assert.Contains("Auto_Recover", restorePoint.m_attributes);
            uint sequence = restorePoint.m_sequenceNumber;
            Assert.NotEqual(0u, sequence);

            Assert.True(m_gateway.RestoreSystem(sequence, ref error), error);
            Assert.Equal("before", File.ReadAllText(Path.Combine(m_service.Volume("C"), "settings.ini")));
            Assert.False(File.Exists(Path.Combine(m_service.Volume("C"), "added.ini")));
            Assert.Throws<FaultException>(() => m_gateway.RestoreSystem(9999, ref error));
        }

        [Fact]
        public void TheSharesOfTheServerAreListed()
        {
            ArrayList shares = null;
            string error = null;
            Assert.True(m_gateway.GetNetShares("localhost", ref shares, ref error), error);
            Assert.Equal(new object[] { "Documents", @"C:\Users\Documents", "Music", @"D:\Music" }, shares.ToArray());
        }

        [Fact]
        public void EveryActivationCallIsRefusedAndTheServiceKeepsRunning()
        {
            ZenbeRix.ActivationState state = ZenbeRix.ActivationState.Activated;
            DateTime expiration = DateTime.Now;
            string error = null, text = null;
            Assert.False(m_gateway.GetActivationState(ref state, ref expiration, ref error));
            Assert.Equal(ZenbeRix.ActivationState.Unknown, state);
            Assert.Contains("refused", error);
            Assert.False(m_gateway.GetLocalActivationState(ref state, ref expiration, ref error));
            Assert.False(m_gateway.Activate("someone@example.com", "AAAA-BBBB-CCCC-DDDD", ref error));
            Assert.Contains("refused", error);
            Assert.False(m_gateway.Deactivate("someone@example.com", "AAAA-BBBB-CCCC-DDDD", ref error));
            Assert.False(m_gateway.GetProductKey(ref text, ref error));
            Assert.False(m_gateway.GetEmailAddress(ref text, ref error));
            Assert.NotNull(PointsInTime("C"));
        }
    }
}
