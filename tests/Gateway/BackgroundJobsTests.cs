using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using TimeInformation;
using Versioning;
using Xunit;
using Trigger = TimeInformation.WcfSnapshotInformation.TriggerType;

namespace Tests.Gateway
{
    /// <summary>
    /// A service of its own for the background jobs: S holds the schedules, V is versioned with All
    /// Versions, W and X with Significant Versions (W by inactivity, X a checkpoint at each change).
    /// </summary>
    public class BackgroundJobsFixture : ServiceFixture
    {
        public BackgroundJobsFixture() : base("S", "V", "W", "X")
        {
        }
    }

    [CollectionDefinition("background jobs")]
    public class BackgroundJobsCollection : ICollectionFixture<BackgroundJobsFixture>
    {
    }

    [Collection("background jobs")]
    public class BackgroundJobsTests : ServiceClient
    {
        public BackgroundJobsTests(BackgroundJobsFixture service) : base(service)
        {
        }

        static RuleSet Set(string drive, string algorithm, string rule, string exclusion, params string[] parameters)
        {
            RuleSet set = new RuleSet { Name = drive + " " + algorithm, Drive = drive, AlgorithmName = algorithm };
            set.AddRule(rule);
            set.AddExclusion(exclusion);
            if (parameters.Length > 0)
                set.Parameters = new Dictionary<string, string>();
            for (int i = 0; i < parameters.Length; i += 2)
                set.Parameters[parameters[i]] = parameters[i + 1];
            return set;
        }

        static RuleSets Configuration()
        {
            return new RuleSets
            {
                Set("S", "No Version", "*.txt", @"*\temp\*"),
                Set("V", "All Versions", "*.txt", @"*\temp\*"),
                Set("W", "Significant Versions", "*.txt", @"*\temp\*", "CheckpointNumberOfChanges", "0", "InactivityPeriod", "1"),
                Set("X", "Significant Versions", "*.txt", @"*\temp\*", "CheckpointNumberOfChanges", "1"),
            };
        }

        bool SetVersioningInfo(RuleSets ruleSets, out string error)
        {
            MemoryStream stream = new MemoryStream();
            new System.Xml.Serialization.XmlSerializer(typeof(RuleSets)).Serialize(stream, ruleSets);
            error = null;
            return m_gateway.SetVersioningInfo(stream, ref error);
        }

        IEnumerable<string> Rules(string letter)
        {
            return Snapshots(letter).Select(s => s.m_rule);
        }

        [Fact]
        public void VersioningRulesAreValidatedSavedAndReadBack()
        {
            string path = m_service.RunFile(ServiceFixture.InstallPath + @"\RuleSetGeneral.xml");
            File.Delete(path);
            string error;
            Assert.True(SetVersioningInfo(Configuration(), out error), error);

            RuleSets read = GetVersioningInfo();
            Assert.Equal(new[] { "S", "V", "W", "X" }, read.Select(r => r.Drive));
            RuleSet w = read.Single(r => r.Drive == "W");
            Assert.Equal("Significant Versions", w.AlgorithmName);
            Assert.Equal(new[] { "*.txt" }, w.Rules);
            Assert.Equal(new[] { @"*\temp\*" }, w.Exclusions);
            Assert.Equal("1", w.Parameters["InactivityPeriod"]);
            Assert.Contains("CheckpointNumberOfChanges", File.ReadAllText(path));

            // Mistakes are refused with their reason and leave the saved rules as they were.
            RuleSets rooted = Configuration();
            rooted[1].AddRule(@"V:\docs\*.txt");
            Assert.False(SetVersioningInfo(rooted, out error));
            Assert.Contains("valid file specification", error);
            RuleSets outOfRange = Configuration();
            outOfRange[2].Parameters["InactivityPeriod"] = "0";
            Assert.False(SetVersioningInfo(outOfRange, out error));
            Assert.Contains("Failed to validate parameter 'InactivityPeriod'", error);
            RuleSets noParameter = Configuration();
            noParameter[1].Parameters = new Dictionary<string, string> { { "Window", "5" } };
            Assert.False(SetVersioningInfo(noParameter, out error));
            Assert.Contains("'All Versions' has no parameter 'Window'", error);
            Assert.Equal(4, GetVersioningInfo().Count);
        }

        [Fact]
        public void AllVersionsSnapshotsAChangedFileOnceAMinuteAndNotItsExclusions()
        {
            string error;
            Assert.True(SetVersioningInfo(Configuration(), out error), error);
            Thread.Sleep(3000);

            m_gateway.SuspendVersioning("V");
            Write("V", "while-suspended.txt", "1");
            Directory.CreateDirectory(Path.Combine(m_service.Volume("V"), "temp"));
            m_gateway.ResumeVersioning("V");
            Write("V", @"temp/scratch.txt", "1");
            Write("V", "picture.png", "1");
            Thread.Sleep(3000);
            Assert.Empty(Snapshots("V"));

            Write("V", "notes.txt", "first");
            ServiceFixture.Eventually(() => Rules("V").Any(r => r.Contains("notes.txt")));
            WcfSnapshotInformation version = Snapshots("V").Single();
            Assert.Equal(Trigger.UserEvent, version.m_triggerType);

            Write("V", "notes.txt", "second, within the minute");
            Thread.Sleep(3000);
            Assert.Single(Snapshots("V"));
        }

        [Fact]
        public void SignificantVersionsTakesCheckpointsAndSessionSnapshots()
        {
            string error;
            Assert.True(SetVersioningInfo(Configuration(), out error), error);

            // X takes a checkpoint at its first change (one change per checkpoint).
            for (int i = 0; i < 40 && !Rules("X").Any(r => r.Contains("memo.txt")); i++)
            {
                Write("X", "memo.txt", "draft " + i);
                Thread.Sleep(250);
            }
            Assert.Contains(Rules("X"), r => r.StartsWith("Checkpoint~") && r.Contains("memo.txt"));

            // W starts a session, then a change followed by a quiet minute ends in an inactivity snapshot.
            ServiceFixture.Eventually(() => Rules("W").Any(r => r.StartsWith("Session Start")));
            Write("W", "draft.txt", "a change");
            ServiceFixture.Eventually(() => Rules("W").Contains("Session Inactivity"), 150);
        }

        [Fact]
        public void SchedulesTakeSnapshotsAndComeBackWithTheStatisticsAfterARestart()
        {
            string s = Volume("S").m_name, v = Volume("V").m_name, error = null;
            VolumeSchedule everyTwoSeconds = new VolumeSchedule { m_scheduleName = "Every two seconds", m_period = "Seconds", m_frequency = 2,
                m_startAt = TimeSpan.MinValue, m_stopAt = TimeSpan.MinValue };
            VolumeSchedule weekly = new VolumeSchedule { m_scheduleName = "Weekly", m_period = "Weekly", m_frequency = 1,
                m_startOn = DateTime.Today.AddDays(1), m_stopOn = DateTime.Today.AddDays(60),
                m_startAt = new TimeSpan(9, 0, 0), m_stopAt = new TimeSpan(17, 0, 0) };
            Assert.True(m_gateway.AddVolumeSchedule(s, ref everyTwoSeconds, ref error), error);
            Assert.True(m_gateway.AddVolumeSchedule(v, ref weekly, ref error), error);
            VolumeSchedule late = weekly;
            late.m_stopOn = weekly.m_startOn.AddDays(-3);
            Assert.False(m_gateway.AddVolumeSchedule(v, ref late, ref error));
            Assert.Contains("Stop on field must be later", error);

            ServiceFixture.Eventually(() => Snapshots("S").Count(x => x.m_rule == "Every two seconds") >= 2);
            WcfSnapshotInformation scheduled = Snapshots("S").First(x => x.m_rule == "Every two seconds");
            Assert.Equal(Trigger.ScheduleEvent, scheduled.m_triggerType);
            VolumeSchedule read;
            Assert.True(m_gateway.GetVolumeSchedule(s, out read, ref error), error);
            Assert.Equal("Seconds", read.m_period);
            Assert.True(m_gateway.RemoveVolumeSchedule("Every two seconds", ref error));
            Assert.False(m_gateway.GetVolumeSchedule(s, out read, ref error));

            // Statistics gather the snapshot's size when the storage changes.
            SortedList<DateTime, ulong> statistics = null;
            ServiceFixture.Eventually(() => m_gateway.GetSnapshotStatistics("S", scheduled.m_snapshotId, out statistics), 60);
            Assert.Equal(scheduled.m_size, statistics.Values.Last());

            m_service.Stop();
            m_service.Start();
            Assert.True(m_gateway.GetVolumeSchedule(v, out read, ref error), error);
            Assert.Equal("Weekly", read.m_scheduleName);
            Assert.Equal(weekly.m_startOn, read.m_startOn);
            Assert.Equal(new TimeSpan(17, 0, 0), read.m_stopAt);
            Assert.False(m_gateway.GetVolumeSchedule(s, out read, ref error));
            Assert.True(m_gateway.GetSnapshotStatistics("S", scheduled.m_snapshotId, out statistics));
        }
    }
}
