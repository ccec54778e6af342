using System;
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
        }
    }
}
