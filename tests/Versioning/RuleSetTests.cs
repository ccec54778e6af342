using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml.Serialization;
using Versioning;
using Xunit;

namespace Tests.Versioning
{
    public class RuleSetTests
    {
        static RuleSet Set(string name, string algorithm, string drive, params string[] rules)
        {
            RuleSet set = new RuleSet { Name = name, AlgorithmName = algorithm, Drive = drive };
            foreach (string rule in rules)
                set.AddRule(rule);
            return set;
        }

        [Fact]
        public void ValidRuleSetsPass()
        {
            RuleSet documents = Set("Documents", "All Versions", "C", @"*.docx", @"*\Documents\*.txt");
            documents.AddExclusion(@"*\Temp\*");
            documents.Validate();
            // No Version needs no rule.
            Set("Nothing", "No Version", "D").Validate();
        }

        [Fact]
        public void InvalidRuleSetsAreRefusedWithTheirReason()
        {
            Assert.Equal("Rule Set has no name", Assert.Throws<VersioningException>(() => Set("", "All Versions", "C", "*.txt").Validate()).Message);
            Assert.Equal("Rule Set has no algorithm", Assert.Throws<VersioningException>(() => Set("a", null, "C", "*.txt").Validate()).Message);
            Assert.Equal("Unknown algorithm 'Every Version'", Assert.Throws<VersioningException>(() => Set("a", "Every Version", "C", "*.txt").Validate()).Message);
            Assert.Equal("Rule Set has no rules", Assert.Throws<VersioningException>(() => Set("a", "Significant Versions", "C").Validate()).Message);
            // A rule may not name a drive, nor hold characters a path cannot.
            Assert.Throws<VersioningException>(() => Set("a", "All Versions", "C", @"C:\docs\*.txt").Validate());
            Assert.Throws<VersioningException>(() => Set("a", "All Versions", "C", @"\docs\a|b.txt").Validate());
            RuleSet badExclusion = Set("a", "All Versions", "C", "*.txt");
            badExclusion.AddExclusion(@"D:\*.txt");
            Assert.Throws<VersioningException>(() => badExclusion.Validate());
            // The algorithm's own reason, not the reflection's.
            RuleSet outOfRange = Set("a", "Significant Versions", "C", "*.txt");
            outOfRange.Parameters = new Dictionary<string, string> { { "InactivityPeriod", "0" } };
            Assert.Contains("Invalid value for 'Inactivity Period'", Assert.Throws<VersioningException>(() => outOfRange.Validate()).Message);
        }

        [Fact]
        public void RuleSetsWithTheSameParametersCompareEqual()
        {
            RuleSet set = Set("W", "Significant Versions", "W", "*.txt");
            set.Parameters = new Dictionary<string, string> { { "InactivityPeriod", "5" } };
            Assert.True(RuleSet.Compare(set, set.Clone()));
            RuleSet other = set.Clone();
            other.Parameters["InactivityPeriod"] = "6";
            Assert.False(RuleSet.Compare(set, other));
        }

        [Fact]
        public void AChangeIsKnownByItsFileSoThatItsRepeatsAreDropped()
        {
            Assert.Equal(@"c:\my documents\a.txt", Command.GetFileNameFromChange(@"C:\My Documents/A.txt Changed"));
            Command command = new Command();
            command.Execute(@"c:\repeats\a.txt Created");
            Assert.True(command.ProcessFile);
            command.Execute(@"c:\repeats\a.txt Changed");
            Assert.False(command.ProcessFile);
        }

        class Recording : Algorithm
        {
            public readonly List<string> Changes = new List<string>();
            public Recording() : base("q", new List<string> { "*.txt" }, new List<string> { @"*\temp\*" }) { }
            public override void Execute(string rule) { Changes.Add(rule); }
        }

        [Fact]
        public void AFileMonitorHandsOnChangesOutsideItsExclusionsUntilItIsTerminated()
        {
            Recording algorithm = new Recording();
            object monitor = Private.Field(algorithm, "m_fileMonitor");
            Private.Call(monitor, "OnChanged", null, new FileSystemEventArgs(WatcherChangeTypes.Changed, @"q:\my files\temp", "a.txt"));
            Private.Call(monitor, "OnChanged", null, new FileSystemEventArgs(WatcherChangeTypes.Changed, @"q:\my files", "a.txt"));
            Assert.Equal(new[] { Path.Combine(@"q:\my files", "a.txt") + " Changed" }, algorithm.Changes);
            // A change reported after Terminate is dropped, not thrown on the watcher's thread.
            algorithm.Terminate();
            Private.Call(monitor, "OnChanged", null, new FileSystemEventArgs(WatcherChangeTypes.Changed, @"q:\my files", "b.txt"));
        }

        [Fact]
        public void AGeneratorStopsWhileItsWorkerStillReadsTheConfiguration()
        {
            string path = Path.Combine(Path.GetTempPath(), "RuleSetGeneral-" + Guid.NewGuid().ToString("N") + ".xml");
            MemoryStream rules = new MemoryStream();
            new XmlSerializer(typeof(RuleSets)).Serialize(rules, new RuleSets { Set("Nothing", "No Version", "D") });
            PiTGenerator generator = new PiTGenerator(path);
            Thread restarts = new Thread(() =>
            {
                for (int i = 0; i < 10; i++)
                {
                    generator.Start();
                    generator.SetVersioningInfo(new MemoryStream(rules.ToArray()));
                    generator.Stop();
                }
            }) { IsBackground = true };
            restarts.Start();
            Assert.True(restarts.Join(30000), "Stop waits for a worker that waits for Stop's mutex");
            File.Delete(path);
        }

        [Fact]
        public void SignificantVersionsSnapshotsABusyStretchEachActivityPeriod()
        {
            Algorithm algorithm = (Algorithm)new SignificantVersionsAlgorithm.ConcreteFactory().Create("Q", null, null,
                new Dictionary<string, string> { { "ActivityPeriod", "1" } });
            // Changes seconds apart, the first of them two minutes ago.
            Private.Field(algorithm, "m_nbFilesChanged", 5u);
            Private.Field(algorithm, "m_startActivityPeriod", DateTime.Now.AddMinutes(-2));
            Private.Field(algorithm, "m_timeOfLastActivity", DateTime.Now.AddSeconds(-5));
            Private.Call(algorithm, "InactivityCheck", new object[] { null });
            Assert.Equal(0u, (uint)Private.Field(algorithm, "m_nbFilesChanged"));
            algorithm.Terminate();
        }
    }
}
