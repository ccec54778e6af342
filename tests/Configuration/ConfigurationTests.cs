extern alias band;

using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;
using static Tests.Private;
using BandControl = band::TimeTraveler.TimeTraveler;

namespace Tests.Configuration
{
    /// <summary>
    /// The configuration window, created as the band's config button creates it, on the test service's
    /// volumes; the window's work is run on this thread by pumping its messages.
    /// </summary>
    [Collection("service")]
    public class ConfigurationTests : Tests.Gateway.ServiceClient
    {
        BandControl m_band;
        Form m_form;

        public ConfigurationTests(Tests.Gateway.ServiceFixture service) : base(service)
        {
        }

        /// <summary>
        /// Opens the window, runs the job and closes it, all on the test's thread: Mono queues a
        /// window's messages on the thread that made it.
        /// </summary>
        void WithForm(Action job)
        {
            // As the band's config button creates and shows it, its model started by Load.
            m_band = new BandControl();
            band::TimeTraveler.TraceForm traceForm = new band::TimeTraveler.TraceForm();
            m_form = new band::TimeTraveler.ConfigurationForm("D", m_band, ref traceForm);
            try
            {
                m_form.Visible = true;
                Pump(() => Text("m_subPanelTitle").Contains("drive"));
                job();
            }
            finally
            {
                m_form.Close();
                m_band.Dispose();
            }
        }

        string Text(string name)
        {
            object panel = ((TabControl)Field(m_form, "m_tabControl")).SelectedTab.Controls[0];
            return ((Control)Field(panel, name)).Text;
        }

        [Fact]
        public void TheStoragePageShowsEachVolumeAndStepsBetweenThem()
        {
            WithForm(() =>
            {
                Assert.Equal("There are 3 volumes.", Text("m_nbVolumesLabel"));
                Assert.Equal("Storage for drive D", Text("m_subPanelTitle"));
                object panel = Field(m_form, "m_storagePanel");
                Call(panel, "NextButtonClick", null, EventArgs.Empty);
                Pump(() => Text("m_subPanelTitle") == "Storage for drive E");
                double size;
                string unit;
                string capacity = band::TimeTraveler.ConversionUtilities.FormatSize(Volume("E").m_volumeSize, out size, out unit);
                Assert.Equal(capacity, ((Label[])Field(Field(m_form, "m_storageControl"), "m_configureTableLabels"))[1].Text);
                Call(panel, "PreviousButtonClick", null, EventArgs.Empty);
                Pump(() => Text("m_subPanelTitle") == "Storage for drive D");
            });
        }

        string Status(string panel)
        {
            // A message too long for the status line is cut there, and whole in its tooltip.
            object configurationPanel = Field(m_form, panel);
            Control label = (Control)Field(configurationPanel, "m_messageLabel");
            ToolTip tooltip = (ToolTip)Field(configurationPanel, "m_tooltip");
            return tooltip != null ? tooltip.GetToolTip(label) : label.Text.Trim();
        }

        [Fact]
        public void TheMaximumShadowStorageIsSetOnTheVolume()
        {
            WithForm(() =>
            {
                // A shadow copy first, so that some storage is allocated.
                string error = null;
                Write("D", "warning.txt", "some text");
                Assert.True(m_gateway.CreateSnapshot("D", ref error), error);
                Pump(() => Snapshots("D").Count > 0);

                object storage = Field(m_form, "m_storageControl");
                NumericUpDown size = (NumericUpDown)Field(storage, "m_sizeControl");
                DomainUpDown unit = (DomainUpDown)Field(storage, "m_unitDomainUpDown");
                size.Value = 700;
                unit.SelectedItem = "MB";
                Call(storage, "ApplyButtonClick", null, EventArgs.Empty);
                Pump(() => Volume("D").m_maxForShadowCopiesSize == 700L * 1024 * 1024);
                Assert.True(Volume("D").m_allocatedForShadowCopiesSize > 0);

                // Below what the shadow copies already take, the user is warned; No leaves it.
                Pump(() => ((Control)Field(storage, "m_applyButton")).Enabled == false);
                size.Value = 1;
                unit.SelectedItem = "Bytes";
                Assert.NotNull(Answer(DialogResult.No, () => Call(storage, "ApplyButtonClick", null, EventArgs.Empty)));
                Assert.Equal(700L * 1024 * 1024, Volume("D").m_maxForShadowCopiesSize);

                // A fraction, or a size past the 64-bit range typed in, and then another unit.
                size.Value = 1.5m;
                size.Text = "100000000000000000000";
                Call(size, "ValidateEditText");
                unit.SelectedItem = "KB";
                Assert.Equal(long.MaxValue, size.Value);
            });
        }

        [Fact]
        public void AScheduleIsAddedCheckedAndRemoved()
        {
            WithForm(() =>
            {
                object schedule = Field(m_form, "m_scheduleControl");
                string volume = Volume("D").m_name;
                Func<TimeInformation.VolumeSchedule> read = () =>
                {
                    TimeInformation.VolumeSchedule current;
                    string error = null;
                    m_gateway.GetVolumeSchedule(volume, out current, ref error);
                    return current;
                };

                // Every 5 minutes, sent to the service in seconds.
                Call(schedule, "MinuteScheduleSelected", null, EventArgs.Empty);
                ((NumericUpDown)Field(schedule, "m_runEveryNumericUpDown")).Value = 5;
                Call(schedule, "ApplyButtonClick", null, EventArgs.Empty);
                // The form keeps its minutes (before the window shows the service's schedule again).
                Call(schedule, "MinuteScheduleSelected", null, EventArgs.Empty);
                Assert.Equal(5, ((NumericUpDown)Field(schedule, "m_runEveryNumericUpDown")).Value);
                Pump(() => read().m_frequency == 300);
                Assert.Equal("Drive D: every 5 minutes", read().m_scheduleName);
                Assert.Equal("Seconds", read().m_period);

                // A stop time with no start time is refused.
                ((DateTimePicker)Field(schedule, "m_startAtDateTimePicker")).Checked = false;
                ((DateTimePicker)Field(schedule, "m_stopAtDateTimePicker")).Checked = true;
                Call(schedule, "ApplyButtonClick", null, EventArgs.Empty);
                Assert.Equal("A stop time needs a start time.", Status("m_schedulePanel"));
                // In a status line narrower than its reserved pixels, the message is cut down to the ellipsis.
                Label status = (Label)Field(Field(m_form, "m_schedulePanel"), "m_messageLabel");
                status.Dock = DockStyle.None;
                status.Width = 20;
                Assert.EndsWith("...", (string)Call(Field(m_form, "m_schedulePanel"), "FitMessageText", "A stop time needs a start time."));
                status.Dock = DockStyle.Bottom;
                ((DateTimePicker)Field(schedule, "m_stopAtDateTimePicker")).Checked = false;

                // None removes it.
                Call(schedule, "NoneScheduleSelected", null, EventArgs.Empty);
                Call(schedule, "ApplyButtonClick", null, EventArgs.Empty);
                Pump(() => string.IsNullOrEmpty(read().m_scheduleName));
            });
        }

        [Fact]
        public void AShadowCopyIsCreatedListedAndItsDeletionNeedsASelection()
        {
            WithForm(() =>
            {
                object shadowCopies = Field(m_form, "m_shadowCopiesControl");
                System.Windows.Forms.ListView list = (System.Windows.Forms.ListView)Field(shadowCopies, "m_shadowCopyListView");
                int before = Snapshots("D").Count;
                Call(shadowCopies, "CreateButtonClick", null, EventArgs.Empty);
                Pump(() => Snapshots("D").Count > before, "created");
                string id = Snapshots("D").Last().m_snapshotId;
                // The list is read again when the service has it (the Refresh button).
                Call(Field(m_form, "m_shadowCopiesPanel"), "RefreshButtonClick", null, EventArgs.Empty);
                Pump(() => list.Items.Cast<ListViewItem>().Any(i => i.SubItems[5].Text == id), "listed");

                // Its size history, from the list's menu: the graph window (once the service has
                // gathered the snapshot's size).
                System.Collections.Generic.SortedList<DateTime, ulong> statistics;
                Tests.Gateway.ServiceFixture.Eventually(() => m_gateway.GetSnapshotStatistics("D", id, out statistics), 60);
                Assert.NotEqual(IntPtr.Zero, list.Handle);
                ListViewItem item = list.Items.Cast<ListViewItem>().Single(i => i.SubItems[5].Text == id);
                item.Selected = true;
                Call(shadowCopies, "ContextMenuItemClicked", null, new ToolStripItemClickedEventArgs(new ToolStripMenuItem("Show storage usage")));
                Func<Form> graph = () => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "GraphForm");
                Pump(() => graph() != null, "graph");
                ZedGraph.GraphPane pane = ((ZedGraph.ZedGraphControl)graph().Controls[0]).GraphPane;
                Assert.Equal("Shadow Copy of " + item.SubItems[0].Text, pane.Title.Text);
                Assert.NotEmpty(pane.CurveList[0].Points as ZedGraph.PointPairList);
                graph().Close();

                // Delete the selected one, confirmed.
                Assert.NotNull(Answer(DialogResult.Yes, () => Call(shadowCopies, "DeleteSelection")));
                Pump(() => !Snapshots("D").Any(s => s.m_snapshotId == id), "deleted");

                // Delete with nothing selected: the user is asked to select one.
                list.SelectedItems.Clear();
                Call(shadowCopies, "DeleteSelection");
                Assert.Equal("Select a shadow copy first.", Status("m_shadowCopiesPanel"));
            });
        }

        [Fact]
        public void VersioningRulesAreAppliedToTheService()
        {
            WithForm(() =>
            {
                object versioning = Field(m_form, "m_versioningControl");
                ((RadioButton)Field(versioning, "m_allChangesButton")).Checked = true;
                DataGridView view = (DataGridView)Field(versioning, "m_view");
                view.Rows.Clear();
                Type ruleType = versioning.GetType().GetNestedType("RuleType", BindingFlags.NonPublic);
                view.Rows.Add(Enum.Parse(ruleType, "Inclusion"), "*.txt");
                view.Rows.Add(Enum.Parse(ruleType, "Exclusion"), @"*\temp\*");

                // The browse button of a rule being edited picks from the machine's file types (here
                // one written for the test in Mono's registry).
                using (RegistryKey type = Registry.ClassesRoot.CreateSubKey(".ttx"))
                    type.SetValue("", "TimeTraveler.Test");
                using (RegistryKey type = Registry.ClassesRoot.CreateSubKey("TimeTraveler.Test"))
                    type.SetValue("", "TimeTraveler test document");
                ((TabControl)Field(m_form, "m_tabControl")).SelectedIndex = 3;
                Edit(view, 0, 1, () => Answer("FileExtensionForm", picker =>
                {
                    ((System.Windows.Forms.ListView)Field(picker, "m_list")).Items.Cast<ListViewItem>().Single(i => i.Text == ".ttx").Selected = true;
                    Call(picker, "SelectButtonClick", null, EventArgs.Empty);
                }, () => Call(versioning, "ButtonClick", null, EventArgs.Empty)));
                Registry.ClassesRoot.DeleteSubKeyTree(".ttx");
                Registry.ClassesRoot.DeleteSubKeyTree("TimeTraveler.Test");

                Call(versioning, "ApplyButtonClick", null, EventArgs.Empty);
                Pump(() => ReadRuleSet("D") != null && ReadRuleSet("D").AlgorithmName == "All Versions");
                Assert.Equal(new[] { "*.ttx" }, ReadRuleSet("D").Rules.Cast<string>());

                // A set whose parameters lack those of significant versions: a wrong value typed is refused.
                ((band::TimeTraveler.VersioningControl)versioning).Update(new global::Versioning.RuleSet
                {
                    AlgorithmName = global::Versioning.SignificantVersionsAlgorithm.Name,
                    Parameters = new System.Collections.Generic.Dictionary<string, string>()
                });
                foreach (string box in new[] { "Inactivity", "Checkpoint" })
                {
                    ((Control)Field(versioning, "m_" + box.ToLower() + "Box")).Text = "many";
                    Call(versioning, box + "BoxTextLeave", null, EventArgs.Empty);
                    Assert.False(((Control)Field(versioning, "m_applyButton")).Enabled);
                }
            });
        }

        Control Find(Control parent, string typeName)
        {
            foreach (Control control in parent.Controls)
            {
                Control found = control.GetType().Name == typeName ? control : Find(control, typeName);
                if (found != null)
                    return found;
            }
            return null;
        }

        [Fact]
        public void ComparisonProgramsAreAddedEditedAndDeletedInTheAssociationFile()
        {
            WithForm(() =>
            {
                // Its tab shows the page: the control loads the file's programs then, after Mono's
                // grid has bound, which removes and adds its new row again (taken as a deletion of
                // the selection, had the test loaded and selected rows before).
                ((TabControl)Field(m_form, "m_tabControl")).SelectedIndex = 5;
                Control comparison = Find(m_form, "ComparisonControl");
                DataGridView view = (DataGridView)Field(comparison, "m_view");
                string file = band::TimeTraveler.Association.GetConfigurationFilePath();
                Pump(() => view.Rows.Count == band::TimeTraveler.Association.Instance.Items.Length + 1, "the file's programs are shown");
                Func<string> saved = () => System.IO.File.ReadAllLines(file).SingleOrDefault(line => line.Contains("\"ttcmp\""));

                // Typed in the new row, a program is saved once both cells are filled; the program
                // is picked in the file dialog of the cell's browse button.
                int row = view.NewRowIndex;
                Edit(view, row, 0, () => view.EditingControl.Text = "ttcmp");
                Edit(view, row, 1, () => Browse(comparison, "/usr/bin/diff"));
                Pump(() => saved() != null && saved().Contains("m_executable=\"/usr/bin/diff\""), "the new row is saved");

                // Edited, its old program is replaced.
                Edit(view, row, 1, () => Browse(comparison, "/usr/bin/cmp"));
                Pump(() => saved().Contains("m_executable=\"/usr/bin/cmp\""), "the edited row is saved");

                // A new row left without its program is dropped when the user selects the program's
                // row: that program stays, and its next edit replaces it. (Windows' grid tells of the
                // new row added below as the user types, and marks the row left in ViewRowValidating;
                // Mono's grid does neither, so both are told here.)
                int incomplete = view.NewRowIndex;
                Edit(view, incomplete, 0, () => view.EditingControl.Text = "ttinc");
                Call(comparison, "ViewRowsAdded", null, new DataGridViewRowsAddedEventArgs(view.NewRowIndex, 1));
                view.CurrentCell = view.Rows[row].Cells[0];
                view.ClearSelection();
                view.Rows[row].Selected = true;
                Field(comparison, "m_invalidRow", incomplete);
                Call(comparison, "ViewSelectionChanged", null, EventArgs.Empty);
                Assert.Equal(row + 2, view.Rows.Count);
                Assert.NotNull(saved());
                Edit(view, row, 1, () => Browse(comparison, "/usr/bin/diff"));
                Pump(() => saved().Contains("m_executable=\"/usr/bin/diff\""), "the row edited after is saved");

                // An empty extension is refused.
                object[] arguments = { "", null };
                Assert.False((bool)Call(comparison, "ExtensionsValidation", arguments));
                Assert.NotNull(arguments[1]);

                // Deleting the selected row deletes its program. (Mono's grid, unlike Windows', empties
                // the selection before it tells of the removal, so the removal is told here.)
                view.ClearSelection();
                view.Rows[row].Selected = true;
                Assert.Equal(1, view.SelectedRows.Count);
                Call(comparison, "ViewSelectionChanged", null, EventArgs.Empty);
                Call(comparison, "ViewRowsRemoved", null, new DataGridViewRowsRemovedEventArgs(row, 1));
                Assert.DoesNotContain("ttcmp", System.IO.File.ReadAllText(file));
            });
        }

        /// <summary>Edits the cell as the user does: made current, in edit mode, changed, left.</summary>
        static void Edit(DataGridView view, int row, int column, Action change)
        {
            view.CurrentCell = view.Rows[row].Cells[column];
            Pump(() => view.IsCurrentCellInEditMode || view.BeginEdit(false), "the cell is edited");
            change();
            view.EndEdit();
        }

        /// <summary>Clicks the browse button of the comparison page and picks the file in its dialog.</summary>
        static void Browse(Control comparison, string program)
        {
            Answer("DialogForm", dialog =>
            {
                object browser = Field(dialog, "owner");
                ((ComboBox)Field(browser, "fileNameComboBox")).Text = program;
                Call(browser, "OnClickOpenSaveButton", null, EventArgs.Empty);
            }, () => Call(comparison, "ButtonClick", null, EventArgs.Empty));
        }

        [Fact]
        public void TheGeneralPageShowsTheProductAndActivationAndTogglesAutoLoad()
        {
            WithForm(() =>
            {
                Control general = Find(m_form, "GeneralConfigurationControl");
                // The licence stand-in refuses: the state is unknown.
                Assert.Equal("TimeTraveler activition state is unknown", ((Label)Field(general, "m_activationLabel")).Text);
                Assert.Contains("TimeTraveler", ((Label)Field(general, "m_productLabel")).Text);
                bool autoLoad = band::TimeTraveler.AutoLoad.AutoLoadEnabled();
                Call(general, "AutoLoadBoxCheckedChanged", null, EventArgs.Empty);
                Assert.NotEqual(autoLoad, band::TimeTraveler.AutoLoad.AutoLoadEnabled());
                Call(general, "AutoLoadBoxCheckedChanged", null, EventArgs.Empty);
                Assert.Equal(autoLoad, band::TimeTraveler.AutoLoad.AutoLoadEnabled());

                // The Activation button opens the activation form.
                Call(general, "ActivationButtonClick", null, EventArgs.Empty);
                Form activation = Application.OpenForms.OfType<band::TimeTraveler.ActivationForm>().Single();
                Assert.True(activation.Visible);
                activation.Close();
            });
        }

        global::Versioning.RuleSet ReadRuleSet(string drive)
        {
            return GetVersioningInfo().Cast<global::Versioning.RuleSet>().FirstOrDefault(r => r.Drive == drive);
        }
    }
}
