/*
 * Shows the shadow copies of one volume in a details list beside a create button, and turns user
 * actions on that list into volume operations. Update rebuilds the rows from an array of snapshot
 * records. Creating, deleting and showing storage usage each build an async operation object, and
 * the creation and statistics callbacks are moved onto the UI thread with BeginInvoke before they
 * touch controls. The context menu is filled when it opens and emptied when it closes. Each
 * handler catches its own exceptions and sends them through ReportError to the trace output and
 * the event log.
 */
namespace TimeTraveler
{
    using System;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Drawing;
    using System.Resources;
    using System.Windows.Forms;

    /// <summary>
    /// A control that lists shadow copies for a given volume.
    /// </summary>
    public class ShadowCopiesControl : Control
    {
        /// <summary>
        /// The two-column, single-row table layout panel containing the shadow copy
        /// list and the create now button.
        /// </summary>
        private TableLayoutPanel m_panel;

        /// <summary>
        /// A control that list shadow copies.
        /// </summary>
        private ListView m_shadowCopyListView;

        /// <summary>
        /// A control that provides tool tips for a particular volume.
        /// </summary>
        private ToolTip m_toolTip;

        /// <summary>
        /// A button that initiates creation of a new shadow copy.
        /// </summary>
        private Button m_createButton;
        /// <summary>
        /// Context menu attached to the list view; it holds items only while it is open, because
        /// ContextMenuOpening adds them and ContextMenuClosing removes them.
        /// </summary>
        private ContextMenuStrip m_contextMenu;

        /// <summary>
        /// Resources for localization.
        /// </summary>
        private ComponentResourceManager m_resources;

        /// <summary>
        /// A control for volume operations.
        /// </summary>
        private IVolume m_ivolume;

        /// <summary>
        /// Provides ability to display messages.
        /// </summary>
        private MessagePublisher m_messagePublisher;

        /// <summary>
        /// Provides ability to log categorized message.
        /// </summary>
        private Tracer m_tracer;

        /// <summary>
        /// Initializes a new instance of the <see cref="ShadowCopiesControl" />
        /// class.
        /// </summary>
        /// <param name="ivolume">The volume for shadow copy operations.</param>
        /// <param name="messagePublisher">Provides ability to display messages.</param>
        /// <param name="traceForm">The form that receives categorized log messages.</param>
        public ShadowCopiesControl(
            IVolume ivolume,
            MessagePublisher messagePublisher,
            TraceForm traceForm)
        {
            // Must be set before InitializeComponent runs, because the tool tip setup there reads
            // its text from m_resources.
            this.m_resources = new ComponentResourceManager(typeof(TimeTraveler));

            this.m_ivolume = ivolume;
            this.m_messagePublisher = messagePublisher;
            // The tracer is named with the localized product name, the same name ReportError uses
            // as the event log source.
            this.m_tracer = new Tracer(this.m_resources.GetString("ProductName"), traceForm);

            // Builds the controls; the event wiring below must follow it because the button, list
            // view and menu fields are null until then.
            this.InitializeComponent();

            this.m_createButton.Click += this.CreateButtonClick;
            this.m_shadowCopyListView.MouseClick += this.ShadowCopyListViewClick;
            this.m_contextMenu.Opening += this.ContextMenuOpening;
            this.m_contextMenu.Closing += this.ContextMenuClosing;
            this.m_contextMenu.ItemClicked += this.ContextMenuItemClicked;
        }

        /// <summary>
        /// Updates shadow copies data displayed to user.
        /// </summary>
        /// <param name="shadowCopies">A collection of shadow copies.</param>
        public void Update(
            SnapshotInformation[] shadowCopies)
        {
            // Enabled on every call, including a null array, so the button that
            // InitializeComponent leaves disabled becomes usable after the first update.
            this.m_createButton.Enabled = true;

            // A null array only empties the list; no rows are added and no size is traced.
            if (shadowCopies == null)
            {
                this.m_shadowCopyListView.Items.Clear();
                return;
            }

            this.m_shadowCopyListView.Items.Clear();

            // One array serves every row; each ListViewItem makes its own subitems from the
            // strings at construction, so overwriting the array on the next pass leaves earlier
            // rows unchanged. Indexes 0 to 5 follow the column order set in InitializeComponent:
            // time, event type, event, size, attributes, snapshot id.
            string[] columnItems = new string[7];
            // Running total of every record's size, written to the trace after the loop.
            ulong totalShadowCopySizes = 0;
            for (uint i = 0; i < shadowCopies.Length; i++)
            {
                totalShadowCopySizes += shadowCopies[i].m_size;

                columnItems[0] = this.FormatDateTimeForUI(shadowCopies[i].m_time);
                columnItems[1] = SnapshotInformation.TriggerToString(shadowCopies[i].m_triggerType);
                // Order of the tests matters: a rule containing the localized session-end text but
                // not "Checkpoint" is shown as a session end; any other rule containing "~" is
                // shown as a checkpoint; anything else, including null, is shown as it stands. For
                // example, a rule with the session-end text and "Checkpoint~" falls through to the
                // checkpoint label.
                if (shadowCopies[i].m_rule != null
                    && shadowCopies[i].m_rule.Contains(this.m_resources.GetString("VersioningSessionEnd"))
                    && !shadowCopies[i].m_rule.Contains("Checkpoint"))
                {
                    columnItems[2] = this.m_resources.GetString("VersioningSessionEnd");
                }
                else if (shadowCopies[i].m_rule != null && shadowCopies[i].m_rule.Contains("~"))
                {
                    columnItems[2] = this.m_resources.GetString("VersioningCheckpoint");
                }
                else
                {
                    columnItems[2] = shadowCopies[i].m_rule;
                }

                // ulong.MaxValue marks a size that is not known, which is shown as the localized
                // Unknown text instead of a number.
                if (shadowCopies[i].m_size == ulong.MaxValue)
                {
                    columnItems[3] = this.m_resources.GetString("Unknown");
                }
                else
                {
                    double amount;
                    string unit;
                    // FormatSize returns a number and a unit separately; if it gave 1.5 and "GB",
                    // the cell would read "1.50 GB" under an en-US culture.
                    ConversionUtilities.FormatSize(shadowCopies[i].m_size, out amount, out unit);
                    columnItems[3] = amount.ToString("N2") + " " + unit;
                }

                columnItems[4] = shadowCopies[i].m_attributes;
                // Column 5 holds the snapshot id that ShowStorageForSelection and DeleteSelection
                // read back from the selected row.
                columnItems[5] = shadowCopies[i].m_snapshotId;
                columnItems[6] = string.Empty;

                ListViewItem newItem = new ListViewItem(columnItems);
                // Records with a nonzero sequence number are shown in green bold text so they
                // stand out from the others.
                if (shadowCopies[i].m_sequenceNumber != 0)
                {
                    newItem.ForeColor = Color.FromArgb(35, 105, 60);
                    // Font is immutable, so a new font is built from the row's current one with
                    // bold added to its existing style.
                    newItem.Font = new Font(
                        newItem.Font,
                        newItem.Font.Style | FontStyle.Bold);
                }

                this.m_shadowCopyListView.Items.Add(newItem);
            }

            // Traces the summed size for the volume's drive letter, formatted with thousands
            // separators and no decimals.
            this.m_tracer.Trace("Size of diff area for " + this.m_ivolume.GetDriveLetter() + " is " + totalShadowCopySizes.ToString("N0"), Tracer.TraceType.MethodCall);
        }

        /// <summary>
        /// Handle the event when create button is pressed.
        /// </summary>
        private void CreateButtonClick(object sender, EventArgs arguments)
        {
            try
            {
                // The busy state is set before the request is issued.
                this.m_messagePublisher.Busy(true);
                CreateShadowCopyAsyncOperation operation =
                    new CreateShadowCopyAsyncOperation(this.m_ivolume);
                // The callback may run on a thread other than the UI thread, which is why it goes
                // through CreateButtonClickCompletion.
                operation.Callback = this.CreateButtonClickCompletion;
                // The volume runs the creation and calls the operation's callback when it
                // finishes.
                this.m_ivolume.CreateShadowCopy(operation);
            }
            catch (Exception e)
            {
                this.m_messagePublisher.Publish(this.m_resources.GetString("OperationCannotComplete"), true);
                this.ReportError(string.Format(this.m_resources.GetString("LogException"), e.ToString()));
            }
        }

        /// <summary>
        /// A thread safe delegate handler for the create shadow copy.
        /// </summary>
        /// <param name="argument">The completed create operation.</param>
        private void CreateButtonClickCompletion(AsyncOperation argument)
        {
            // BeginInvoke posts the call to the UI thread and returns without waiting, so the
            // worker thread is not blocked by UI work.
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new CreateShadowCopyDelegate(this.CreateButtonClickCompletionOnUIThread), argument);
            }
            else
            {
                this.CreateButtonClickCompletionOnUIThread(argument);
            }
        }

        /// <summary>
        /// Handle the shadow copy creation completion.
        /// </summary>
        /// <param name="op">The completed create operation.</param>
        private void CreateButtonClickCompletionOnUIThread(AsyncOperation op)
        {
            try
            {
                // On success the list scrolls so that its last row is visible.
                if (op.Result == true)
                {
                    this.m_shadowCopyListView.EnsureVisible(this.m_shadowCopyListView.Items.Count - 1);
                }
            }
            catch (Exception e)
            {
                this.m_messagePublisher.Publish(this.m_resources.GetString("OperationCannotComplete"), true);
                this.ReportError(string.Format(this.m_resources.GetString("LogException"), e.ToString()));
            }
        }

        /// <summary>
        /// Right clicks open the context menu; other buttons are ignored.
        /// </summary>
        private void ShadowCopyListViewClick(object sender, MouseEventArgs arguments)
        {
            try
            {
                if (arguments.Button == MouseButtons.Right)
                {
                    this.m_contextMenu.Show();
                }
            }
            catch (Exception e)
            {
                this.ReportError(string.Format(this.m_resources.GetString("LogException"), e.ToString()));
            }
        }

        /// <summary>
        /// Menu item names are set to their localized text, so the ContainsKey checks find an
        /// existing entry by that text and never add a duplicate.
        /// </summary>
        private void ContextMenuOpening(object sender, CancelEventArgs arguments)
        {
            try
            {
                string option = this.m_resources.GetString("StorageUsage");
                if (!this.m_contextMenu.Items.ContainsKey(option))
                {
                    ToolStripMenuItem item = new ToolStripMenuItem(option);
                    item.Name = item.Text;
                    this.m_contextMenu.Items.Add(item);
                }

                option = this.m_resources.GetString("Delete");
                if (!this.m_contextMenu.Items.ContainsKey(option))
                {
                    ToolStripMenuItem item = new ToolStripMenuItem(option);
                    item.Name = item.Text;
                    this.m_contextMenu.Items.Add(item);
                }
            }
            catch (Exception e)
            {
                this.ReportError(string.Format(this.m_resources.GetString("LogException"), e.ToString()));
            }
        }

        /// <summary>
        /// Emptying the menu on close makes the next opening rebuild both items.
        /// </summary>
        private void ContextMenuClosing(object sender, ToolStripDropDownClosingEventArgs arguments)
        {
            try
            {
                this.m_contextMenu.Items.Clear();
            }
            catch (Exception e)
            {
                this.ReportError(string.Format(this.m_resources.GetString("LogException"), e.ToString()));
            }
        }

        /// <summary>
        /// Both tests run independently, matching the clicked text against the localized strings
        /// with Contains, so an item whose text contained both strings would trigger both actions.
        /// </summary>
        private void ContextMenuItemClicked(object sender, ToolStripItemClickedEventArgs arguments)
        {
            try
            {
                string clickedText = arguments.ClickedItem.Text;
                if (clickedText.Contains(this.m_resources.GetString("StorageUsage")))
                {
                    this.ShowStorageForSelection();
                }

                if (clickedText.Contains(this.m_resources.GetString("Delete")))
                {
                    this.DeleteSelection();
                }
            }
            catch (Exception e)
            {
                this.ReportError(string.Format(this.m_resources.GetString("LogException"), e.ToString()));
            }
        }

        /// <summary>
        /// With no row selected, SelectedItems[0] throws, and the catch below publishes the failure
        /// message and logs the exception.
        /// </summary>
        private void ShowStorageForSelection()
        {
            try
            {
                GetSnapshotStatisticsAsyncOperation operation = new GetSnapshotStatisticsAsyncOperation(this.m_ivolume);
                operation.Drive = this.m_ivolume.GetDriveLetter();
                // Column 5 supplies the snapshot id and column 0 the displayed time, which becomes
                // the graph's title data.
                operation.SnapshotId = this.m_shadowCopyListView.SelectedItems[0].SubItems[5].Text;
                operation.Time = this.m_shadowCopyListView.SelectedItems[0].SubItems[0].Text;
                operation.Callback = this.GetSnapshotStatisticsCompletion;
                // Runs the operation directly rather than through the volume; its callback is
                // GetSnapshotStatisticsCompletion.
                operation.Execute();
            }
            catch (Exception e)
            {
                this.m_messagePublisher.Publish(this.m_resources.GetString("OperationCannotComplete"), true);
                this.ReportError(string.Format(this.m_resources.GetString("LogException"), e.ToString()));
            }
        }

        private void GetSnapshotStatisticsCompletion(AsyncOperation argument)
        {
            // The as cast yields null if the completed operation is of another type.
            GetSnapshotStatisticsAsyncOperation operation = argument as GetSnapshotStatisticsAsyncOperation;
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new ShowStorageForSelectionDelegate(this.ShowStorageForSelectionCompletion), operation);
            }
            else
            {
                this.ShowStorageForSelectionCompletion(operation);
            }
        }

        /// <summary>
        /// Handle the show storage for selected shadow copy.
        /// </summary>
        /// <param name="op">The fetch operation result.</param>
        private void ShowStorageForSelectionCompletion(GetSnapshotStatisticsAsyncOperation op)
        {
            try
            {
                // The graph opens only when the operation succeeded and returned statistics;
                // otherwise nothing is shown and no message is published.
                if (op.Result == true && op.Statistics != null)
                {
                    GraphForm graphForm = new GraphForm(op.Time, op.Statistics);

                    ComponentResourceManager resources = new ComponentResourceManager(typeof(TimeTraveler));
                    graphForm.Icon = (Icon)resources.GetObject("TimeTravelerWindowIcon");
                    graphForm.Text = "TimeTraveler - Shadow Copy Size Graph";

                    // Position the form in the middle of this tab view.
                    graphForm.StartPosition = FormStartPosition.Manual;
                    // Centres the graph over this control: with a client width of 600 and a form
                    // width of 400, X moves 100 pixels right of the control's left edge; a larger
                    // form gets a negative offset and extends past the left edge.
                    Point location = this.PointToScreen(this.ClientRectangle.Location);
                    location.X = location.X + ((this.ClientRectangle.Size.Width - graphForm.Size.Width) / 2);
                    location.Y = location.Y + ((this.ClientRectangle.Size.Height - graphForm.Size.Height) / 2);
                    graphForm.Location = location;

                    // Show the form.
                    graphForm.Visible = true;
                    // The graph form is shown modeless, laid out and brought to the front; this
                    // method does not wait for it to close.
                    graphForm.ResumeLayout(true);
                    graphForm.Activate();
                }
            }
            catch (Exception e)
            {
                this.m_messagePublisher.Publish(this.m_resources.GetString("OperationCannotComplete"), true);
                this.ReportError(string.Format(this.m_resources.GetString("LogException"), e.ToString()));
            }
        }

        /// <summary>
        /// Deletes the selected shadow copy after confirmation; an empty selection publishes a
        /// notice with false as its second argument instead of raising an error.
        /// </summary>
        private void DeleteSelection()
        {
            try
            {
                if (this.m_shadowCopyListView.SelectedItems.Count == 0)
                {
                    this.m_messagePublisher.Publish(this.m_resources.GetString("NoSnapshotSelected"), false);
                    return;
                }

                // The second button, No, is the default, so pressing Enter in the dialog does not
                // delete.
                DialogResult result = MessageBox.Show(String.Format(this.m_resources.GetString("ConfirmShadowCopyDeletion"), this.m_shadowCopyListView.SelectedItems[0].SubItems[0].Text),
                    this.m_resources.GetString("ProductName"), MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);

                if (result == DialogResult.Yes)
                {
                    this.m_messagePublisher.Busy(true);
                    DeleteShadowCopyAsyncOperation operation = new DeleteShadowCopyAsyncOperation(this.m_ivolume);
                    // The id comes from column 5 of the single selected row; MultiSelect is off,
                    // so index 0 is the only selection.
                    operation.ShadowCopyId = this.m_shadowCopyListView.SelectedItems[0].SubItems[5].Text;
                    // The volume carries out the deletion; no callback is set on this operation
                    // here.
                    this.m_ivolume.DeleteShadowCopy(operation);
                }
            }
            catch (Exception e)
            {
                this.m_messagePublisher.Publish(this.m_resources.GetString("OperationCannotComplete"), true);
                this.ReportError(string.Format(this.m_resources.GetString("LogException"), e.ToString()));
            }
        }

        /// <summary>
        /// Releases unmanaged resource and disposes managed resources.
        /// </summary>
        /// <param name="disposing">Whether to also disposed managed resources.</param>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }

        /// <summary>
        /// Refresh the graphics.
        /// </summary>
        /// <param name="pe">Paint event arguments</param>
        protected override void OnPaint(PaintEventArgs pe)
        {
            base.OnPaint(pe);
        }

        /// <summary>
        /// Initializes tooltips and the shadow copy list view component.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(TimeTraveler));

            this.m_panel = new TableLayoutPanel();
            this.m_shadowCopyListView = new ListView();
            this.m_createButton = new Button();

            this.Controls.Add(this.m_panel);

            this.m_panel.BackColor = SystemColors.ControlLightLight;
            this.m_panel.ColumnCount = 2;
            this.m_panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100.0f));
            this.m_panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 98.0f));

            this.m_panel.Dock = DockStyle.Fill;
            this.m_panel.Location = new Point(3, 41);
            this.m_panel.Name = "m_panel";
            this.m_panel.RowCount = 1;
            this.m_panel.Size = new Size(608, 137);
            this.m_panel.TabIndex = 0;

            // Setup the shadow copy list view.
            this.m_shadowCopyListView.Parent = this.m_panel;
            this.m_shadowCopyListView.MultiSelect = false;
            this.m_shadowCopyListView.Name = "m_shadowCopyListView";
            
            this.m_shadowCopyListView.Dock = DockStyle.Fill;

            ColumnHeader time = new ColumnHeader();
            time.Text = resources.GetString("Time");
            ColumnHeader attributes = new ColumnHeader();
            attributes.Text = resources.GetString("Attributes");
            ColumnHeader eventType = new ColumnHeader();
            eventType.Text = resources.GetString("EventType");
            ColumnHeader eventName = new ColumnHeader();
            eventName.Text = resources.GetString("Event");
            ColumnHeader snapshotId = new ColumnHeader();
            snapshotId.Text = resources.GetString("SnapshotId");
            ColumnHeader size = new ColumnHeader();
            size.Text = resources.GetString("Size");
            this.m_shadowCopyListView.Columns.Add(time);
            this.m_shadowCopyListView.Columns.Add(eventType);
            this.m_shadowCopyListView.Columns.Add(eventName);
            this.m_shadowCopyListView.Columns.Add(size);
            this.m_shadowCopyListView.Columns.Add(attributes);
            this.m_shadowCopyListView.Columns.Add(snapshotId);
            
            this.m_shadowCopyListView.View = View.Details;
            this.m_shadowCopyListView.Columns[0].Width = 250;
            this.m_shadowCopyListView.Columns[1].Width = 110;
            this.m_shadowCopyListView.Columns[2].Width = 140;
            this.m_shadowCopyListView.Columns[3].Width = 85;
            this.m_shadowCopyListView.Columns[4].Width = 300;
            this.m_shadowCopyListView.Columns[5].Width = 260;
            
            this.m_shadowCopyListView.AutoSize = true;
            this.m_shadowCopyListView.FullRowSelect = true;
            
            // Setup the tool tip, for usage help.
            this.m_toolTip = new ToolTip();
            this.m_toolTip.SetToolTip(this.m_shadowCopyListView, this.m_resources.GetString("ShadowCopyListToolTip"));
            this.m_toolTip.ShowAlways = true;
            this.m_toolTip.InitialDelay = 2000;
            this.m_toolTip.AutoPopDelay = 2000;

            // Setup the create button.
            this.m_createButton.Parent = m_panel;
            this.m_createButton.Size = new Size(70, 25);
            this.m_createButton.Name = "m_createButton";
            this.m_createButton.Text = resources.GetString("Create");
            this.m_createButton.UseVisualStyleBackColor = true;
            this.m_createButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.m_createButton.Margin = new Padding(0, 0, 14, 12);
            this.m_createButton.Enabled = false;

            this.m_contextMenu = new ContextMenuStrip();
            this.m_shadowCopyListView.ContextMenuStrip = this.m_contextMenu;
        }

        /// <summary>
        /// Formats the date / time into non-sortable date / time format.
        /// </summary>
        /// <param name="dateTime">Date time to format.</param>
        /// <returns>The formatted date time.</returns>
        private string FormatDateTimeForUI(DateTime dateTime)
        {
             // Both parts follow the current culture's long formats, so the text cannot be sorted
             // in time order as a string.
             return dateTime.ToLongDateString() + " " + dateTime.ToLongTimeString();
        }

        /// <summary>
        /// Handle the reporting of an error into the trace console and the event log.
        /// </summary>
        /// <param name="error">The error message to be reported.</param>
        private void ReportError(string error)
        {
            // The message goes to the trace listeners and to the Application event log, with the
            // localized product name as the source.
            Trace.TraceError(error);
            EventLog.WriteEntry(this.m_resources.GetString("ProductName"), error, EventLogEntryType.Error);
        }

        /// <summary>
        /// Thread safe delegate for create shadow copy.
        /// </summary>
        /// <param name="op">The completed create operation.</param>
        private delegate void CreateShadowCopyDelegate(AsyncOperation op);

        /// <summary>
        /// Matches ShowStorageForSelectionCompletion so that BeginInvoke can carry the statistics
        /// operation to the UI thread.
        /// </summary>
        private delegate void ShowStorageForSelectionDelegate(GetSnapshotStatisticsAsyncOperation op);
    }
}
