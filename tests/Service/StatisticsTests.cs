using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using TimeInformation;
using Xunit;

namespace Tests.Service
{
    public class StatisticsTests
    {
        [Fact]
        public void SnapshotSizeHistoryRoundTripsThroughXml()
        {
            Statistics.Data data = new Statistics.Data();
            DateTime t = new DateTime(2026, 5, 1, 10, 0, 0);
            // A volume whose snapshots are all gone is written as an empty element.
            data.m_diffAreas["B"] = new Dictionary<string, SortedList<DateTime, ulong>>();
            data.m_diffAreas["C"] = new Dictionary<string, SortedList<DateTime, ulong>>();
            data.m_diffAreas["C"]["{a}"] = new SortedList<DateTime, ulong> { { t, 10 }, { t.AddMinutes(5), 4096 } };
            data.m_diffAreas["C"]["{b}"] = new SortedList<DateTime, ulong> { { t, 7 } };
            data.m_diffAreas["D"] = new Dictionary<string, SortedList<DateTime, ulong>>();
            data.m_diffAreas["D"]["{c}"] = new SortedList<DateTime, ulong> { { t.AddDays(1), 1UL << 40 } };

            XmlSerializer serializer = new XmlSerializer(typeof(Statistics.Data));
            StringWriter text = new StringWriter();
            serializer.Serialize(text, data);
            Statistics.Data read = (Statistics.Data)serializer.Deserialize(new StringReader(text.ToString()));

            Assert.Equal(new[] { "B", "C", "D" }, read.m_diffAreas.Keys);
            Assert.Equal(new[] { 10UL, 4096UL }, read.m_diffAreas["C"]["{a}"].Values);
            Assert.Equal(t.AddMinutes(5), read.m_diffAreas["C"]["{a}"].Keys[1]);
            Assert.Equal(7UL, read.m_diffAreas["C"]["{b}"][t]);
            Assert.Equal(1UL << 40, read.m_diffAreas["D"]["{c}"][t.AddDays(1)]);
        }
    }
}
