extern alias band;

using System;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using band::TimeTraveler;
using Xunit;
using static Tests.Private;
using Bar = band::TimeTraveler.TimeTravelerBar;

namespace Tests.Band
{
    /// <summary>
    /// The marker menu's actions: restore a file or folder, compare, restore the system. On Linux the
    /// band cannot make a file's paths from the Explorer window (see ExplorerTests), so the file
    /// actions are given the paths that it makes on Windows: C:\ names the volume, which is the folder
    /// "C:\" in the service's working directory.
    /// </summary>
    [Collection("service")]
    public class ActionTests : Tests.Gateway.ServiceClient
    {
        public ActionTests(Tests.Gateway.ServiceFixture service) : base(service)
        {
        }

        /// <summary>Takes a snapshot of C; the band's points in time, the snapshot next to last and now last.</summary>
        ArrayList Snapshot()
        {
            int before = PointsInTime("C").Count;
            string error = null;
            Assert.True(m_gateway.CreateSnapshot("C", ref error), error);
            Tests.Gateway.ServiceFixture.Eventually(() => PointsInTime("C").Count > before);
            ArrayList points = PointsInTime("C");
            points.Add(DateTime.Now);
            return points;
        }

        /// <summary>As TimeTraveler.RestoreFileOrFolder: the path in the mounted snapshot, then the action; its last message.</summary>
        static string Restore(ArrayList points, string fullPath, string selection)
        {
            string source = TimePath.PathWithHistory("C", points, fullPath, points.Count - 2);
            bool done = false;
            RestoreFileOrFolderAction action = new RestoreFileOrFolderAction(source, fullPath, selection, "then", () => done = true);
            string status = null;
            Assert.NotNull(Answer(DialogResult.Yes, () => status = action.AsyncRun()));
            Assert.StartsWith("Restoring the", status);
            return Answer(DialogResult.OK, () => Pump(() => done));
        }

        [Fact]
        public void AFileAndAFolderAreRestoredAsTheyWereAtThePointInTime()
        {
            string docs = Path.Combine(m_service.Volume("C"), "docs");
            Directory.CreateDirectory(Path.Combine(docs, "sub"));
            Write("C", "docs/a.txt", "first");
            Write("C", "docs/sub/b.txt", "one");
            ArrayList points = Snapshot();
            Write("C", "docs/a.txt", "changed");
            Write("C", "docs/sub/b.txt", "two");
            Write("C", "docs/sub/c.txt", "new");

            string current = Environment.CurrentDirectory;
            Environment.CurrentDirectory = m_service.Run;
            try
            {
                // Answered No, nothing is restored.
                RestoreFileOrFolderAction declined = new RestoreFileOrFolderAction("a", @"C:\a", "a", "then", null);
                Assert.NotNull(Answer(DialogResult.No, () => Assert.Null(declined.AsyncRun())));

                Assert.Equal("The file was restored.", Restore(points, @"C:\/docs/a.txt", "a.txt"));
                Assert.Equal("first", File.ReadAllText(Path.Combine(docs, "a.txt")));
                Assert.Equal("The folder was restored.", Restore(points, @"C:\/docs/sub", "sub"));
                Assert.Equal("one", File.ReadAllText(Path.Combine(docs, "sub/b.txt")));
                Assert.False(File.Exists(Path.Combine(docs, "sub/c.txt")));
            }
            finally
            {
                Environment.CurrentDirectory = current;
            }
        }

        [Fact]
        public void AFileIsComparedByTheProgramForItsExtensionAndAFolderNeedsOne()
        {
            Write("C", "notes.ttdiff", "then\n");
            ArrayList points = Snapshot();
            Write("C", "notes.ttdiff", "now\n");
            string program = Path.Combine(m_service.Run, "compare");
            File.WriteAllText(program, "#!/bin/sh\ndiff \"$1\" \"$2\" > \"$0.out\"\n");
            Process.Start("chmod", "+x " + program).WaitForExit();
            Item item = new Item("ttdiff", program, null);
            Association.Instance.AddItem(item);
            try
            {
                // As TimeTraveler.CompareFileOrFolder does for Compare with now.
                string then = TimePath.PathWithHistory("C", points, @"C:\/notes.ttdiff", points.Count - 2);
                CompareAction.Compare(then, Path.Combine(m_service.Volume("C"), "notes.ttdiff"), "then", "Now");
                Tests.Gateway.ServiceFixture.Eventually(() => File.Exists(program + ".out") && File.ReadAllText(program + ".out").Contains("> now"));
                Assert.Contains("< then", File.ReadAllText(program + ".out"));

                Assert.Equal("No comparison program is configured for folders.",
                    Answer(DialogResult.OK, () => CompareAction.Compare(m_service.Volume("C"), m_service.Volume("C"), "then", "Now")));
            }
            finally
            {
                Association.Instance.DeleteItem(item);
            }
        }
    }

    /// <summary>
    /// On a service of its own: the service takes restore points less than a minute apart for one
    /// (TimeConnector.GetMetaData), as the gateway tests' restore point would be.
    /// </summary>
    [Collection("system restore")]
    public class SystemRestoreTests : Tests.Gateway.ServiceClient
    {
        public SystemRestoreTests(Tests.Gateway.ServiceFixture service) : base(service)
        {
        }

        [Fact]
        public void TheSystemIsRestoredFromARestorePointMarkerUpToTheRestart()
        {
            Write("C", "system.ini", "before");
            string error = null;
            Assert.True(m_gateway.CreateRestorePoint("Before the band's restore", ref error), error);
            Write("C", "system.ini", "after");
            Tests.Gateway.ServiceFixture.Eventually(() => Snapshots("C").Any(s => s.m_rule == "Before the band's restore"));
            TimeInformation.WcfSnapshotInformation restorePoint = Snapshots("C").Single(s => s.m_rule == "Before the band's restore");
            DateTime time = DateTime.FromFileTime(restorePoint.m_time);

            using (band::TimeTraveler.TimeTraveler timeTraveler = new band::TimeTraveler.TimeTraveler())
            {
                // The bar as SetBar fills it: the restore point, then now.
                SnapshotInformation[] snapshots = { new SnapshotInformation { m_time = time, m_sequenceNumber = restorePoint.m_sequenceNumber } };
                Bar bar = TimelineTests.FilledBar(timeTraveler, new[] { time },
                    new[] { Bar.PointInTimeState.RestorePoint, Bar.PointInTimeState.LightBlue }, snapshots, 1);
                Assert.NotEqual(IntPtr.Zero, timeTraveler.Handle);

                // A right click on the restore point's marker offers the system restore.
                Point marker = ((Point[])Field(bar, "m_points"))[0];
                Call(bar, "OnMouseMove", new MouseEventArgs(MouseButtons.None, 0, marker.X + 1, marker.Y + 2, 0));
                Call(bar, "ContextMenuOpening", null, new CancelEventArgs());
                ToolStripItem restore = ((ContextMenuStrip)Field(bar, "m_contextMenu")).Items.Cast<ToolStripItem>()
                    .Single(i => i.Text.StartsWith("Restore the system to"));
                ToolStripItemClickedEventArgs click = new ToolStripItemClickedEventArgs(restore);

                // Answered No, nothing is restored.
                Assert.NotNull(Answer(DialogResult.No, () => Call(bar, "ContextMenuItemClicked", null, click)));
                Assert.Null(Field(timeTraveler, "m_progressForm"));

                // Yes: the volumes go back while the progress form shows, then no error: the restart.
                // It goes through WMI (ZenbeRix.SystemManagement.Reboot), which Mono does not have:
                // there it throws NotImplementedException, which Mono's posted completion drops.
                Assert.NotNull(Answer(DialogResult.Yes, () => Call(bar, "ContextMenuItemClicked", null, click)));
                Form progress = (Form)Field(timeTraveler, "m_progressForm");
                Assert.True(progress.Visible);
                Assert.Null(Answer(DialogResult.OK, () => Pump(() => progress.IsDisposed)));
                Assert.Equal("before", File.ReadAllText(Path.Combine(m_service.Volume("C"), "system.ini")));
            }
        }
    }

    [CollectionDefinition("system restore")]
    public class SystemRestoreCollection : ICollectionFixture<Tests.Gateway.ServiceFixture>
    {
    }
}
