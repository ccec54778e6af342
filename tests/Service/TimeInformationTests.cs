using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using TimeInformation;
using Xunit;

namespace Tests.Service
{
    /// <summary>The service's snapshot sources, driven in the test's process (the VSS stand-in answers here too).</summary>
    public class TimeInformationTests
    {
        [Fact]
        public void EachServerListsItsOwnShares()
        {
            ArrayList shares;
            string error;
            try
            {
                // The stand-in lists the shares named in the setting, whatever server is asked.
                Environment.SetEnvironmentVariable("TIMETRAVELER_SHARES", @"Documents=C:\Users\Documents");
                Assert.True(TimeConnector.GetNetShares("first-server", out shares, out error), error);
                Environment.SetEnvironmentVariable("TIMETRAVELER_SHARES", @"Music=D:\Music");
                Assert.True(TimeConnector.GetNetShares("second-server", out shares, out error), error);
                Assert.Equal(new object[] { "Music", @"D:\Music" }, shares.ToArray());
            }
            finally
            {
                Environment.SetEnvironmentVariable("TIMETRAVELER_SHARES", null);
            }
        }

        [Fact]
        public void SnapshotMetaDataIsFoundByTheDrivePathItWasAddedWith()
        {
            Type metaData = typeof(TimeConnector).Assembly.GetType("TimeInformation.SnapshotMetaData");
            object added = Activator.CreateInstance(metaData.GetNestedType("MetaData"));
            metaData.GetNestedType("MetaData").GetField("m_rule").SetValue(added, "Before the holidays");
            string id = "{" + Guid.NewGuid() + "}";
            metaData.GetMethod("AddMetaData").Invoke(null, new object[] { @"d:\", id, added });

            object[] arguments = { @"D:\", id, null };
            Assert.True((bool)metaData.GetMethod("GetMetaData").Invoke(null, arguments));
            Assert.Equal("Before the holidays", Private.Field(arguments[2], "m_rule"));
        }

        [Fact]
        public void AShadowCopyEventWaitsForTheQueryThatHoldsTheCache()
        {
            global::TimeInformation.TimeInformation cache = new global::TimeInformation.TimeInformation();
            Mutex query = (Mutex)Private.Field(cache, "m_mutex");
            Dictionary<string, DateTime> lastUpdate = (Dictionary<string, DateTime>)Private.Field(cache, "m_lastUpdate");
            FileSystemEventArgs change = new FileSystemEventArgs(WatcherChangeTypes.Changed, @"C:\System Volume Information", "{a}{b}");
            Thread watcher = new Thread(() => Private.Call(cache, "ShadowCopyChanged", null, change));

            query.WaitOne();
            try
            {
                watcher.Start();
                Thread.Sleep(1000);
                Assert.Empty(lastUpdate);
            }
            finally
            {
                query.ReleaseMutex();
            }
            Assert.True(watcher.Join(30000));
            Assert.NotEmpty(lastUpdate);
        }
    }
}
