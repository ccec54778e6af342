extern alias band;

using System;
using System.Collections;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using Message = System.ServiceModel.Channels.Message;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml.Linq;
using band::TimeTraveler;
using Xunit;
using static Tests.Private;
using Bar = band::TimeTraveler.TimeTravelerBar;

namespace Tests.Band
{
    [Collection("service")]
    public class BandTests
    {
        public BandTests(Tests.Gateway.ServiceFixture service)
        {
        }

        [Fact]
        public void TheBandIsCreatedWithItsResourcesAndItsGatewayReachesTheService()
        {
            using (band::TimeTraveler.TimeTraveler timeTraveler = new band::TimeTraveler.TimeTraveler())
            {
                Assert.Equal("Time\u00a9", timeTraveler.Title);
                Assert.NotEmpty(timeTraveler.Controls);
            }

            TimeGateway gateway = new TimeGateway();
            band::TimeInformation.VolumeInformation[] volumes = null;
            bool published;
            Assert.True(gateway.PopulateVolumes(ref volumes, null, out published));
            Assert.Equal(new[] { "C", "D", "E" }, volumes.Select(v => v.m_driveLetter));
            gateway.Close();
        }

        [Fact]
        public void AShareFolderIsFoundInTheSnapshotUnderTheSharesLocalFolder()
        {
            // The service's shares: Documents=C:\Users\Documents (see ServiceFixture); a later folder holds the share's name.
            // (Mono's Uri takes a UNC path as \\server\share, not as file://server/share.)
            string mountPoint = Path.Combine(Path.GetTempPath(), "timetraveler-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(mountPoint, @"Users\Documents", "MyDocuments", "Reports"));
            Assert.Equal(mountPoint + @"/Users\Documents/MyDocuments/Reports",
                TimePath.ComputeHistoryPath(@"\\server\Documents\MyDocuments\Reports", mountPoint));
            Directory.Delete(mountPoint, true);
        }
    }

    /// <summary>
    /// The bar's own jobs, on the band's bar filled as SetBar fills it (on Linux the band itself
    /// stops before that, in TimeTraveler.SetPointsInTimeState, see ExplorerTests).
    /// </summary>
    [Collection("service")]
    public class TimelineTests
    {
        public TimelineTests(Tests.Gateway.ServiceFixture service)
        {
        }

        /// <summary>The band's bar, filled as SetBar fills it and painted once (which places its markers).</summary>
        internal static Bar FilledBar(band::TimeTraveler.TimeTraveler timeTraveler, DateTime[] points,
            Bar.PointInTimeState[] states, SnapshotInformation[] snapshots, int value)
        {
            Bar bar = (Bar)Field(timeTraveler, "m_timeNavigationTrackBar");
            bar.Size = new Size(600, 60);
            bar.SetPointsInTime(points, states, snapshots, value);
            using (Bitmap bitmap = new Bitmap(600, 60))
                Call(bar, "OnPaint", new PaintEventArgs(Graphics.FromImage(bitmap), bar.ClientRectangle));
            return bar;
        }

        static void Key(Bar bar, Keys key)
        {
            Call(bar, "OnKeyDown", new KeyEventArgs(key | Keys.Control | Keys.Alt));
        }

        [Fact]
        public void DraggingOffTheThumbZoomsInTheBandZoomsOutAndTheKeysReachTheBand()
        {
            using (band::TimeTraveler.TimeTraveler timeTraveler = new band::TimeTraveler.TimeTraveler())
            {
                // As at its load in Explorer, the band first asks its activation state through its
                // gateway. (Its dispose then reuses that connection: Mono's net.tcp listener can lose a
                // connection that opens while the band's threads close theirs, see the README.)
                Call(timeTraveler, "ProcessActivationState");
                DateTime now = DateTime.Now;
                DateTime[] points = { now.AddHours(-4), now.AddHours(-3), now.AddHours(-2), now.AddHours(-1) };
                Bar bar = FilledBar(timeTraveler, points, new Bar.PointInTimeState[5], null, 4);

                // A press on the timeline away from the thumb, dragged over the first points.
                Call(bar, "TimeTravelerBarMouseDown", bar, new MouseEventArgs(MouseButtons.Left, 1, 5, 30, 0));
                Call(bar, "TimeTravelerBarMouseMove", bar, new MouseEventArgs(MouseButtons.Left, 0, 420, 30, 0));
                Call(bar, "TimeTravelerBarMouseUp", bar, new MouseEventArgs(MouseButtons.Left, 1, 420, 30, 0));
                Assert.NotNull(bar.View);
                Assert.True(bar.View[0] < bar.View[1]);
                Control zoomButton = (Control)Field(timeTraveler, "m_zoomButton");
                // Mono keeps a control's own visibility in is_visible (Visible also asks its parents).
                Assert.True((bool)Field(zoomButton, "is_visible"));

                // File version times are shown by their time: only the one within the view's points.
                DateTime[] versions = { points[bar.View[0]].AddMinutes(-1), points[bar.View[0]].AddMinutes(1), points[bar.View[1]].AddMinutes(1) };
                object[] arguments = { Field(bar, "m_timeLineRectangle"), versions, null, false };
                Call(bar, "ComputePointsInTimeLocations", arguments);
                Assert.Equal(new[] { true, false, true }, ((Point[])arguments[2]).Select(p => p == new Point(-1, -1)));

                // The zoom button's job: back to the whole history.
                timeTraveler.ZoomOutNotification(false);
                Assert.Null(bar.View);

                // Dragged leftwards past its start, then partly back: the selection spans from the
                // mouse to its start.
                Call(bar, "TimeTravelerBarMouseDown", bar, new MouseEventArgs(MouseButtons.Left, 1, 420, 30, 0));
                Call(bar, "TimeTravelerBarMouseMove", bar, new MouseEventArgs(MouseButtons.Left, 0, 100, 30, 0));
                Call(bar, "TimeTravelerBarMouseMove", bar, new MouseEventArgs(MouseButtons.Left, 0, 300, 30, 0));
                Rectangle selection = (Rectangle)Field(bar, "m_selection");
                Assert.Equal(new[] { 300, 420 }, new[] { selection.Left, selection.Right });
                Call(bar, "TimeTravelerBarMouseUp", bar, new MouseEventArgs(MouseButtons.Left, 1, 300, 30, 0));
                timeTraveler.ZoomOutNotification(false);

                // Ctrl+Alt+V turns the change detector's version times on and off.
                object changeDetector = Field(timeTraveler, "m_changeDetector");
                bool versionTimes = (bool)changeDetector.GetType().GetProperty("DisplayFileVersionTimes").GetValue(changeDetector);
                Key(bar, Keys.V);
                Assert.NotEqual(versionTimes, changeDetector.GetType().GetProperty("DisplayFileVersionTimes").GetValue(changeDetector));

                // Ctrl+Alt+T starts the stress test, which steps the bar once a second; Ctrl+Alt+S stops it.
                // The stress test posts each step to the bar's window.
                Assert.NotEqual(IntPtr.Zero, bar.Handle);
                Key(bar, Keys.T);
                Tests.Gateway.ServiceFixture.Eventually(() => bar.TimeValue != 4);
                Key(bar, Keys.S);
                Assert.False((bool)Field(bar, "m_testRunning"));
            }
        }
    }

    [Collection("service")]
    public class HelpLinkTests
    {
        public HelpLinkTests(Tests.Gateway.ServiceFixture service)
        {
        }

        [Fact]
        public void TheHelpLinkTellsTheUserWhenTheHelpFileCannotBeOpened()
        {
            using (band::TimeTraveler.TimeTraveler timeTraveler = new band::TimeTraveler.TimeTraveler())
            {
                // No install folder in the registry and no TimeTraveler.chm: the bar says so.
                Call(timeTraveler, "HelpLinkClick", null, EventArgs.Empty);
                ToolTip statusTooltip = (ToolTip)Field(timeTraveler, "m_statusTooltip");
                Assert.Equal("The help file could not be opened.", statusTooltip.GetToolTip((Control)Field(timeTraveler, "m_status")));
            }
        }
    }

    public class BandRulesTests
    {
        [ServiceContract]
        public interface IAnyCall
        {
            [OperationContract(Action = "*", ReplyAction = "*")]
            Message Call(Message request);
        }

        /// <summary>A gateway that answers every call with false and no error text.</summary>
        [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
        public class FalseGateway : IAnyCall
        {
            public Message Call(Message request)
            {
                string action = request.Headers.Action, operation = action.Substring(action.LastIndexOf('/') + 1);
                XNamespace ns = "http://tempuri.org/";
                return Message.CreateMessage(request.Version, action + "Response",
                    new XElement(ns + operation + "Response", new XElement(ns + operation + "Result", false)).CreateReader());
            }
        }

        [Fact]
        public void AServiceCallThatReturnsFalseWithoutATextFails()
        {
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            Uri address = new Uri("net.tcp://localhost:" + ((IPEndPoint)free.LocalEndpoint).Port + "/TimeGatewayService");
            free.Stop();
            using (ServiceHost host = new ServiceHost(new FalseGateway(), address))
            {
                host.AddServiceEndpoint(typeof(IAnyCall), new NetTcpBinding(SecurityMode.None), "");
                host.Open();
                band::TimeGatewayClient client = new band::TimeGatewayClient(new NetTcpBinding(SecurityMode.None), new EndpointAddress(address));
                // As the gateway runs a command: Status takes what Execute returns.
                SetVersioningInfoCommand command = new SetVersioningInfoCommand(new MemoryStream(), null);
                string error = null;
                command.Status = command.Execute(client, ref error);
                Assert.Null(error);
                Assert.True(command.IsError());
                client.Abort();
            }
        }

        [Fact]
        public void HistoryUrlsGiveTheirDriveAndTheirPathBelowTheSnapshot()
        {
            string url = "file:///srv/run/Mounts/C$/@GMT-2026.12.13-17.21.01/docs/report.txt";
            Assert.True(TimePath.IsHistoryPath(url));
            Assert.Equal("C", TimePath.GetDriveFromUrl(url));
            Assert.Equal("docs/report.txt", TimePath.StripHistory(url));
            Assert.Equal(@"C:\docs\report.txt", TimePath.PathWithoutHistory("C$/@GMT-2026.12.13-17.21.01/docs/report.txt"));
            Assert.Equal("", TimePath.StripHistory("D:/@GMT-2026.12.13-17.21.01"));
            Assert.False(TimePath.IsHistoryPath("file:///C:/Users"));
            Assert.Equal("file:///C:/100%/My Documents", TimePath.DemanglePathFromExplorer("file:///C:/100%/My%20Documents"));
            // A code takes two digits: those after it stay in the path.
            Assert.Equal("file:///C:/Trip 2024/Day 1", TimePath.DemanglePathFromExplorer("file:///C:/Trip%202024/Day%201"));
        }

        [Fact]
        public void SizesAreShownInTheirUnitAndReadBackInBytes()
        {
            double unitSize, unit;
            string unitName;
            Assert.Equal(1.5.ToString("F") + " KB", ConversionUtilities.FormatSize(1536, out unitSize, out unitName));
            ConversionUtilities.FormatSize(5.0 * 1024 * 1024 * 1024, out unitSize, out unitName, out unit);
            Assert.Equal("GB", unitName);
            Assert.Equal(5.0, unitSize);
            Assert.Equal(1024.0 * 1024 * 1024, unit);
            Assert.Equal("", ConversionUtilities.FormatSize(-1, out unitSize, out unitName));
            Assert.Equal(3L * 1024 * 1024, ConversionUtilities.ToBytes(3, "MB"));
            Assert.Equal(-1, ConversionUtilities.ToBytes(-1, "GB"));

            // The bar's points in time leave out the "now" entry that ends the list.
            ArrayList points = new ArrayList { new DateTime(2026, 1, 1), new DateTime(2026, 1, 2), DateTime.MaxValue };
            DateTime[] values;
            ConversionUtilities.ConvertPointsInTime(ref points, out values);
            Assert.Equal(new[] { new DateTime(2026, 1, 1), new DateTime(2026, 1, 2) }, values);
        }

        [Fact]
        public void ComparisonProgramsAreFoundByAnyOfTheirExtensions()
        {
            Association association = new Association();
            Item word = new Item("doc,docx", "/usr/bin/diff", "<path>");
            association.AddItem(word);
            association.AddItem(new Item("txt log", "/usr/bin/cmp", "<path>"));
            Assert.Same(word, association.GetItem("DOCX"));
            Assert.Equal("/usr/bin/cmp", association.GetItem("log").m_executable);
            Assert.Null(association.GetItem("pdf"));

            DuplicateException duplicate = Assert.Throws<DuplicateException>(() => association.AddItem(new Item("pdf,doc", "x", "")));
            Assert.Contains("doc", duplicate.Message);
            Assert.Null(association.GetItem("pdf"));

            association.DeleteItem(word);
            Assert.Null(association.GetItem("doc"));
            string message;
            Assert.False(association.ContainsExtension("docx", out message));

            // Modified to another extension, an item is known by the new one only.
            association.ModifyItem(association.FindExt("txt log"), new Item("csv", "/usr/bin/cmp", "<path>"));
            Assert.True(association.ContainsExtension("csv", out message));
            Assert.False(association.ContainsExtension("log", out message));
        }

        [Fact]
        public void AComparisonCommandStartsItsQuotedProgramWhosePathHasSpaces()
        {
            string folder = Path.Combine(Path.GetTempPath(), "tt compare " + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string program = Path.Combine(folder, "compare tool"), a = Path.Combine(folder, "a.ttq"), b = Path.Combine(folder, "b.ttq");
            File.WriteAllText(program, "#!/bin/sh\necho \"$1|$2\" > \"$0.out\"\n");
            Process.Start("chmod", "+x \"" + program + "\"").WaitForExit();
            File.WriteAllText(a, "a");
            File.WriteAllText(b, "b");
            Item item = new Item("ttq", "", "\"" + program + "\" <path1> <path2>");
            Association.Instance.AddItem(item);
            try
            {
                Assert.Null(Answer(DialogResult.OK, () => CompareAction.Compare(a, b, null, null)));
                Pump(() => File.Exists(program + ".out") && File.ReadAllText(program + ".out").Contains("|"));
                Assert.Equal(a + "|" + b, File.ReadAllText(program + ".out").Trim());
            }
            finally
            {
                Association.Instance.DeleteItem(item);
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void PointsAreScaledToTheDisplayAndALongConfirmationFitsItsBox()
        {
            using (Bitmap bitmap = new Bitmap(10, 10))
            {
                bitmap.SetResolution(192, 192);
                DpiScale scale = new DpiScale(Graphics.FromImage(bitmap));
                Assert.Equal(new Size(200, 100), scale.LogicalToPhysical(new Size(100, 50)));
                Assert.Equal(new Point(200, 100), scale.LogicalToPhysical(new Point(100, 50)));
            }

            string message = string.Join(" ", Enumerable.Repeat("Restore the folder as it was at that point in time?", 3));
            using (ConfirmationBox box = new ConfirmationBox(message))
                Assert.InRange(TextRenderer.MeasureText(message, (Font)Field(box, "m_font")).Width, 0, box.ClientSize.Width * 82 / 100);
        }

        [Fact]
        public void TheChangeDetectorComparesBothTimesOfTheVersionsOfAFile()
        {
            // A file alike in a point in time (through the mount point) and now (on the drive).
            string root = Path.Combine(Path.GetTempPath(), "tt-changes-" + Guid.NewGuid().ToString("N"));
            DateTime then = DateTime.Now.AddHours(-1), written = new DateTime(2020, 5, 6, 7, 8, 9, DateTimeKind.Utc);
            string snapshot = Path.Combine(root, "mount/$/@GMT-" + then.ToUniversalTime().ToString("yyyy'.'MM'.'dd'-'HH'.'mm'.'ss"));
            foreach (string folder in new[] { snapshot, Path.Combine(root, "C:") })
            {
                Directory.CreateDirectory(folder);
                File.WriteAllText(Path.Combine(folder, "notes.txt"), "same");
                File.SetLastWriteTimeUtc(Path.Combine(folder, "notes.txt"), written);
            }
            TimeTravelerBar bar = null;
            TraceForm traceForm = null;
            ChangeDetector detector = new ChangeDetector(ref bar, null, null, ref traceForm);
            Field(detector, "m_drive", Path.Combine(root, "C"));
            Field(detector, "m_mountPoint", Path.Combine(root, "mount"));
            Field(detector, "m_pointsInTime", new ArrayList { then, DateTime.Now });
            try
            {
                // Both ends of the span have the same write time: both creation times are read.
                Type interval = detector.GetType().GetNestedType("Interval", System.Reflection.BindingFlags.NonPublic);
                object[] arguments = { "notes.txt", Activator.CreateInstance(interval, 0, 1), null };
                Assert.True((bool)Call(detector, "ScanTimelineForChanges", arguments));
                Array points = (Array)arguments[2];
                Assert.Equal(new object[] { written, written }, new[] { Field(points.GetValue(0), "m_creationTime"), Field(points.GetValue(1), "m_creationTime") });

                // So the later version is seen as the same.
                Assert.False((bool)Call(detector, "ScanNewestNeighborsForChange", "notes.txt", 0));
            }
            finally
            {
                Directory.Delete(root, true);
            }
        }

        static string[] TimeScale(DateTime first, DateTime second, out Point[] points)
        {
            TraceForm traceForm = new TraceForm();
            Bar bar = new Bar(null, ref traceForm);
            bar.SetPointsInTime(new[] { first, second }, new Bar.PointInTimeState[3], null, 0);
            object[] arguments = { new Rectangle(10, 20, 600, 20), Graphics.FromImage(new Bitmap(700, 60)), null, null };
            Call(bar, "ComputeTimeScalePoints", arguments);
            points = (Point[])arguments[2];
            return (string[])arguments[3];
        }

        [Fact]
        public void TheTimeScaleTakesTheSmallestStepWhoseLabelsFit()
        {
            Point[] points;
            // Two hours over 600 pixels: ticks on whole quarter or half hours.
            string[] labels = TimeScale(DateTime.Now.AddHours(-2), DateTime.Now.AddHours(-1), out points);
            Assert.InRange(labels.Length, 2, 8);
            Assert.All(labels, l => Assert.Contains(DateTime.Parse(l).Minute, new[] { 0, 15, 30, 45 }));
            Assert.All(points, p => Assert.InRange(p.X, 10, 610));
            Assert.True(points.Zip(points.Skip(1), (a, b) => b.X - a.X).All(d => d > 30));

            // Two months: one tick a week, named by its date.
            labels = TimeScale(DateTime.Now.AddDays(-60), DateTime.Now.AddDays(-30), out points);
            Assert.InRange(labels.Length, 7, 9);
            Assert.All(labels, l => Assert.Matches(new Regex(@"^\w+ \d{1,2}$"), l));

            // No time between the first point and now: no scale.
            labels = TimeScale(DateTime.Now.AddDays(1), DateTime.Now.AddDays(2), out points);
            Assert.Null(labels);
        }
    }
}

namespace Tests.Band
{
    [Collection("service")]
    public class ActivationTests
    {
        public ActivationTests(Tests.Gateway.ServiceFixture service)
        {
        }

        static string Click(band::TimeTraveler.ActivationForm form, string email, string productKey)
        {
            System.Windows.Forms.Control control = form.Controls[0];
            control.Controls.Find("m_emailBox", true)[0].Text = email;
            control.Controls.Find("m_productKeyBox", true)[0].Text = productKey;
            Call(control, "ActivationButtonClick", null, EventArgs.Empty);
            return control.Controls.Find("m_messageLabel", true)[0].Text;
        }

        [Fact]
        public void TheActivationFormAsksForBothFieldsAndShowsTheRefusal()
        {
            using (band::TimeTraveler.TimeTraveler timeTraveler = new band::TimeTraveler.TimeTraveler())
            {
                TraceForm traceForm = new TraceForm();
                using (band::TimeTraveler.ActivationForm form = new band::TimeTraveler.ActivationForm(false, null, null, timeTraveler, ref traceForm))
                {
                    Assert.Equal("Enter the e-mail address and the product key.", Click(form, "someone@example.com", " "));
                    // The licence stand-in refuses every activation, and the user is told.
                    Assert.Contains("refused", Click(form, "someone@example.com", "AAAA-BBBB-CCCC-DDDD"));
                }
            }
        }
    }
}
