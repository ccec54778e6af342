/*
 * Shows a volume's storage statistics in a two-column table and edits the maximum shadow-copy
 * storage as a number plus a unit. Update fills the table from a VolumeInformation and records the
 * loaded maximum as a baseline. The size and unit change handlers compare the editors against that
 * baseline to enable Apply. ApplyButtonClick rereads the volume, converts the entry to bytes, and
 * may warn the user. SetMaxDiffArea then hands an asynchronous operation to the volume, and its
 * completion is moved onto the control's thread to report the result.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Text;
using TimeInformation;

namespace TimeTraveler
{
  /// <summary>
  /// Control that shows the storage statistics of a volume and lets the user
  /// configure the maximum storage for shadow copies.
  /// </summary>
  public class StorageControl : System.Windows.Forms.Control
  {
    /// <summary>
    /// Static, so it exists before instance field initializers such as m_fixedLabels read captions
    /// from it; captions, messages and icons are all looked up by key here.
    /// </summary>
    private static System.ComponentModel.ComponentResourceManager
      s_resources =
        new System.ComponentModel.ComponentResourceManager(typeof(TimeTraveler));

    /// <summary>
    /// Even indices hold captions in column 0 and odd indices hold values in column 1 of the same
    /// row (row = index / 2). There are 13 slots because the last caption, row 6, has no value
    /// label: that row's value cell holds the sub-panel.
    /// </summary>
    private Label[] m_configureTableLabels = new Label[13];

    /// <summary>
    /// Lives in the sub-panel; Update clears it and a successful change sets the ok image.
    /// </summary>
    private Label m_configureTableStatusIcon = new Label();

    private System.Windows.Forms.TableLayoutPanel m_panel;

    private System.Windows.Forms.Button m_applyButton;

    /// <summary>
    /// Sits at row 6 spanning columns 1 and 2, holding the size editor, unit editor, unbounded
    /// label and status icon.
    /// </summary>
    private System.Windows.Forms.FlowLayoutPanel m_subPanel;

    /// <summary>
    /// Ranges from -1 to long.MaxValue; -1 stands for no maximum, as Update shows.
    /// </summary>
    private System.Windows.Forms.NumericUpDown m_sizeControl;

    /// <summary>
    /// Visible only when the maximum loaded by Update is -1.
    /// </summary>
    private System.Windows.Forms.Label m_unboundLabel;

    /// <summary>
    /// Items are ordered PB, TB, GB, MB, KB, Bytes, and SetMaximumStorageUnit relies on those
    /// positions; it stays disabled until the first Update.
    /// </summary>
    private System.Windows.Forms.DomainUpDown m_unitDomainUpDown;

    /// <summary>
    /// Caption texts in row order; caption i / 2 goes into label i.
    /// </summary>
    private string[] m_fixedLabels = new string[]
      {s_resources.GetString("CapacityLabel"),
       s_resources.GetString("FileDataLabel"),
       s_resources.GetString("FreeSpaceLabel"),
       s_resources.GetString("AllocatedShadowLabel"),
       s_resources.GetString("UsedShadowLabel"),
       s_resources.GetString("NumberOfShadowsLabel"),
       s_resources.GetString("MaxShadowLabel")};

    private IVolume m_ivolume;
    private MessagePublisher m_messagePublisher;
    private Tracer m_tracer;

    // HACK
    ulong m_previousNumberOfShadowCopies;

    // Data to check change values
    private long m_beginMaxStorageSize;
    /// <summary>
    /// Together with m_beginMaxStorageSize this is the baseline set by Update and compared by
    /// CheckChangedValues to decide whether Apply is enabled.
    /// </summary>
    private string m_beginMaxStorageUnit;
        
    /// <summary>
    /// The UI is built before the Apply click is wired; the button starts disabled until an edit
    /// differs from the baseline.
    /// </summary>
    public StorageControl(IVolume ivolume, MessagePublisher messagePublisher, TraceForm traceForm)
    {
        m_ivolume = ivolume;
        m_messagePublisher = messagePublisher;
        m_tracer = new Tracer(s_resources.GetString("ProductName"), traceForm);

        m_previousNumberOfShadowCopies = 0;
        m_beginMaxStorageSize = 0;
        // Baseline unit until Update supplies the real one.
        m_beginMaxStorageUnit = "GB";

        InitializeComponent();
        m_applyButton.Click += new System.EventHandler(this.ApplyButtonClick);
    }

    #region Events

    /// <summary>
    /// Update event
    /// Update the statistic values of volume
    /// </summary>
    /// <param name="volume"></param>
    public void Update(TimeInformation.VolumeInformation volume)
    {
        // Drop the status icon from a previous apply.
        m_configureTableStatusIcon.Image = null;

        // Update the table statistic values
        double adjustedSize;
        string unit;
        // adjustedSize and unit are overwritten by each FormatSize call; only the values from the
        // maximum-storage step feed the editors.
        m_configureTableLabels[1].Text = ConversionUtilities.FormatSize(volume.m_volumeSize,
                                                                        out adjustedSize,
                                                                        out unit);
        // File data is total size minus free space minus shadow allocation, e.g. 100 GB total, 40
        // GB free, 10 GB allocated gives 50 GB.
        m_configureTableLabels[3].Text = ConversionUtilities.FormatSize(((double)(volume.m_volumeSize
                                                                                 - volume.m_freeSpaceAvailable
                                                                                 - volume.m_allocatedForShadowCopiesSize)),
                                                                        out adjustedSize,
                                                                        out unit);
        m_configureTableLabels[5].Text = ConversionUtilities.FormatSize(volume.m_freeSpaceAvailable,
                                                                        out adjustedSize,
                                                                        out unit);
        // adjustedSize or unit is actually used here. 
        if (volume.m_maxForShadowCopiesSize == -1) {
          // -1 marks an unbounded maximum; unit then keeps the value from the free-space call
          // above.
          adjustedSize = (-1);
        } else {
          ConversionUtilities.FormatSize(volume.m_maxForShadowCopiesSize,
                                             out adjustedSize,
                                             out unit);
        }
            
        // The fraction is cut off, e.g. 2.75 becomes 2. Setting Value raises ValueChanged, which
        // compares against the old baseline before the next line replaces it.
        m_sizeControl.Value = (int)adjustedSize;
        m_beginMaxStorageSize = (long)adjustedSize;

        if (adjustedSize == (-1)) {
            m_unboundLabel.Visible = true;
        } else {
            m_unboundLabel.Visible = false;
        }
        // Also records the unit baseline and enables the unit editor.
        SetMaximumStorageUnit(unit);


        m_configureTableLabels[7].Text = ConversionUtilities.FormatSize(volume.m_allocatedForShadowCopiesSize,
                                                                        out adjustedSize,
                                                                        out unit);
        m_configureTableLabels[9].Text = ConversionUtilities.FormatSize(volume.m_occupiedByShadowCopiesSize,
                                                                        out adjustedSize,
                                                                        out unit);
        m_configureTableLabels[11].Text = volume.m_numberOfShadowCopies.ToString();
        // Disabled last, overriding whatever the change handlers set while the editors were
        // loaded, so a fresh load shows no pending change.
        m_applyButton.Enabled = false;
    }

    /// <summary>
    /// Event on Apply button click
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="arguments"></param>
    private void ApplyButtonClick(object sender,
                                   System.EventArgs arguments)
    {
        try {
            TimeInformation.VolumeInformation volume;
            // Reads the volume again instead of using the last Update, so the comparison is
            // against the current maximum.
            m_ivolume.GetVolumeInformation(out volume);

            double currentMaxSize;

            string unit;

            ConversionUtilities.FormatSize(volume.m_maxForShadowCopiesSize,
                                           out currentMaxSize, out unit);
            // In effect this proceeds when the editor's number differs from the current maximum's
            // truncated value or the unit differs.
            if (((m_sizeControl.Value == -1) && ((m_sizeControl.Value) != (long)currentMaxSize)) ||
                ((m_sizeControl.Value != (long)currentMaxSize) || unit != (string)m_unitDomainUpDown.SelectedItem)) {
                m_messagePublisher.Busy(true);

                // Only when the property is changed, apply.
                long bytesSize = ConversionUtilities.ToBytes((long)m_sizeControl.Value,
                                                             (string)m_unitDomainUpDown.SelectedItem);

                // Show a warning dialog
                if (bytesSize != -1 &&
                    bytesSize < (long)volume.m_allocatedForShadowCopiesSize) {
                    // Reached when the new size in bytes is below space already allocated, e.g. 10
                    // GB allocated and 5 GB entered; -1 skips this check.
                    string warningMessage = s_resources.GetString("ConfigureMaxStorageWarnring");
                    DialogResult result = MessageBox.Show(warningMessage,
                                                          s_resources.GetString("ProductName"),
                                                          MessageBoxButtons.YesNo,
                                                          MessageBoxIcon.Warning,
                                                          MessageBoxDefaultButton.Button1);
                    // Declining publishes a null message with a false flag and returns, leaving
                    // the setting untouched.
                    if (result == DialogResult.No) {
                        m_messagePublisher.Publish(null, false);
                        return;
                    }
                }

                // SetMaxDiffArea repeats the comparison before starting the operation.
                SetMaxDiffArea(volume);
                m_applyButton.Enabled = false;
            }
        } catch (Exception e) {
            // Any exception from the read, conversion or dialog is published as a generic error
            // and logged with its stack trace.
            m_messagePublisher.Publish(s_resources.GetString("OperationCannotComplete"), true);
            m_tracer.Log(String.Format(s_resources.GetString("LogException"),
                                       e.Message),
                         e.StackTrace,
                         Tracer.TraceType.Error);
        }
    }

    #endregion
    #region Public methods
    /// <summary>
    /// Paint the control
    /// </summary>
    /// <param name="pe"></param>
    protected override void OnPaint(PaintEventArgs pe)
    {
      base.OnPaint(pe);
    }

    /// <summary>
    /// Dispose the control
    /// </summary>
    /// <param name="disposing"></param>
    protected override void Dispose(bool disposing)
    {
      base.Dispose(disposing);
    }
    #endregion
    #region Private methods
    /// <summary>
    /// Initialize the control
    /// </summary>
    private void InitializeComponent()
    {          
            m_panel = new System.Windows.Forms.TableLayoutPanel();

            this.Controls.Add(m_panel);
            m_panel.Padding = new System.Windows.Forms.Padding(0, 4, 0, 0);
            m_panel.BackColor = System.Drawing.SystemColors.ControlLightLight;

            m_panel.ColumnCount = 3;
            m_panel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 185F));
            m_panel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 99F));
            m_panel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 108F));

            m_panel.Dock = System.Windows.Forms.DockStyle.Fill;
            m_panel.Location = new System.Drawing.Point(2, 40);
            m_panel.Margin = new System.Windows.Forms.Padding(2);
            m_panel.Name = "m_panel"; 
            m_panel.RowCount = 8;
            m_panel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 25F));
            m_panel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 25F));
            m_panel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 25F));
            m_panel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 25F));
            m_panel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 25F));
            m_panel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 25F));
            m_panel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 30F));
            m_panel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 20F));
            m_panel.TabIndex = 0;

            m_applyButton = new System.Windows.Forms.Button();
            m_panel.Controls.Add(m_applyButton, 2, 8);
            m_applyButton.Location = new Point(525, 105);
            m_applyButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            m_applyButton.Margin = new Padding(0, 0, 14, 12);
            m_applyButton.Name = "m_applyButton";
            m_applyButton.TabIndex = 0;
            m_applyButton.Text = s_resources.GetString("Apply");
            m_applyButton.Size = new Size(70, 25);
            m_applyButton.UseVisualStyleBackColor = true;
            m_applyButton.Enabled = false;

            m_panel.Margin = new Padding(3, 6, 3, 3);
            m_panel.Anchor = AnchorStyles.Top | AnchorStyles.Left; 

            for (uint i = 0; i < 7 * 2; i += 2) {
                m_configureTableLabels[i] = new Label();
                int index = (int)i / 2;
                m_panel.Controls.Add(m_configureTableLabels[i], 0, index);
                m_configureTableLabels[i].Anchor = AnchorStyles.Top | AnchorStyles.Right;
                m_configureTableLabels[i].AutoSize = true;
                m_configureTableLabels[i].TextAlign = ContentAlignment.TopRight;
                m_configureTableLabels[i].Text = m_fixedLabels[i / 2];
                m_configureTableLabels[i].Margin = new Padding(0, 2, 2, 0);

                if (i != 6 * 2) {
                    m_configureTableLabels[i + 1] = new Label();
                    m_panel.Controls.Add(m_configureTableLabels[i + 1], 1, index);
                    m_configureTableLabels[i + 1].Anchor = AnchorStyles.Top | AnchorStyles.Left;
                    m_configureTableLabels[i + 1].AutoSize = true;
                    m_configureTableLabels[i + 1].TextAlign = ContentAlignment.TopLeft;
                    m_configureTableLabels[i + 1].Margin = new Padding(0, 2, 0, 0);
                }
            }

            m_subPanel = new FlowLayoutPanel();
            m_panel.Controls.Add(m_subPanel, 1, 6);
            m_panel.SetColumnSpan(m_subPanel, 2);

            m_subPanel.Margin = new Padding(0, 0, 0, 0);
            m_subPanel.AutoSize = true;

            // NumericDomainUpDown
            m_sizeControl = new NumericUpDown();
            m_sizeControl.TextAlign = HorizontalAlignment.Center;
            m_sizeControl.Parent = m_subPanel;
            m_sizeControl.Size = new Size(60, 18);

            m_sizeControl.Maximum = long.MaxValue;
            m_sizeControl.Minimum = -1;
            
            m_sizeControl.ValueChanged += new System.EventHandler(this.SizeControlValueChanged);

            // UnitDomainUpDown
            m_unitDomainUpDown = new DomainUpDown();
            m_unitDomainUpDown.Parent = m_subPanel;

            m_unitDomainUpDown.AutoSize = true;
            m_unitDomainUpDown.Items.Add("PB");
            m_unitDomainUpDown.Items.Add("TB");
            m_unitDomainUpDown.Items.Add("GB");
            m_unitDomainUpDown.Items.Add("MB");
            m_unitDomainUpDown.Items.Add("KB");
            m_unitDomainUpDown.Items.Add("Bytes");

            m_unitDomainUpDown.Size = new Size(36, 18);
            m_unitDomainUpDown.Margin = new Padding(3, 3, 3, 3);
            m_unitDomainUpDown.TextAlign = HorizontalAlignment.Center;

            m_unitDomainUpDown.Enabled = false;
            
            m_unitDomainUpDown.TextChanged += new System.EventHandler(this.UnitTextChanged);

            m_unboundLabel = new Label();
            m_unboundLabel.Text = s_resources.GetString("Unbounded");
            m_unboundLabel.Parent = m_subPanel;
            m_unboundLabel.Size = new Size(70, 18);
            m_unboundLabel.Margin = new Padding(3, 5, 3, 3);
            m_unboundLabel.Visible = false;

            m_configureTableStatusIcon.Parent = m_subPanel;
            m_configureTableStatusIcon.ClientSize = new System.Drawing.Size(25, 25);
            m_configureTableStatusIcon.Anchor = AnchorStyles.Right;
        }

    /// <summary>
    /// Event on change value of numeric control 
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="arguments"></param>
    private void  SizeControlValueChanged(object sender, System.EventArgs arguments)
    {
            // Decimal to long, a fraction cut off; the editor's maximum keeps the value in the long
            // range.
            long size = (long)m_sizeControl.Value;

            // Apply is enabled only while the number or unit differs from the baseline.
            if (CheckChangedValues(size, m_unitDomainUpDown.Text)) {
                m_applyButton.Enabled = true;
            } else {
                m_applyButton.Enabled = false;
            }
    }

    /// <summary>
    /// Event on change unit control
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="arguments"></param>
    private void UnitTextChanged(object sender,
                                 System.EventArgs arguments)
    {
        // Uses the displayed text rather than SelectedItem.
        string unit = m_unitDomainUpDown.Text;

        if (CheckChangedValues((long)m_sizeControl.Value, unit)) {
            m_applyButton.Enabled = true;
        } else {
            m_applyButton.Enabled = false;
        }
    }

    /// <summary>
    /// Check values changed or not
    /// </summary>
    /// <param name="size"></param>
    /// <param name="unit"></param>
    /// <returns></returns>
    private bool CheckChangedValues(long size, string unit) {
        // Either difference counts; returning both editors to the baseline disables Apply again.
        if ((size != m_beginMaxStorageSize) || (unit != m_beginMaxStorageUnit)) {
            return true;
        } else {
            return false;
        }
    }


    /// <summary>
    /// Set maximum storage unit
    /// </summary>
    /// <param name="unit"></param>
    private void SetMaximumStorageUnit(string unit) {
        // An unrecognized unit leaves the selection unchanged but still becomes the baseline.
        // Setting SelectedIndex raises TextChanged, so UnitTextChanged runs before the baseline
        // below is updated.
        if (unit == "PB") {
            m_unitDomainUpDown.SelectedIndex = 0;
        } else if (unit == "TB") {
            m_unitDomainUpDown.SelectedIndex = 1;
        } else if (unit == "GB") {
            m_unitDomainUpDown.SelectedIndex = 2;
        } else if (unit == "MB") {
            m_unitDomainUpDown.SelectedIndex = 3;
        } else if (unit == "KB") {
            m_unitDomainUpDown.SelectedIndex = 4;
        } else if (unit == "Bytes") {
            m_unitDomainUpDown.SelectedIndex = 5;
        }
        
        m_unitDomainUpDown.Enabled = true;
        m_beginMaxStorageUnit = unit;
    }

    /// <summary>
    /// Set max diff area
    /// </summary>
    /// <param name="volume"></param>
    private void SetMaxDiffArea(TimeInformation.VolumeInformation volume)
    {
        double currentMaxSize;
        string unit = "";
        ConversionUtilities.FormatSize(volume.m_maxForShadowCopiesSize,
                                       out currentMaxSize,
                                       out unit);

        // Same test as in ApplyButtonClick; when nothing differs, only the status icon is cleared.
        if (((m_sizeControl.Value == (-1)) && (currentMaxSize != (-1))) 
            || ((m_sizeControl.Value != (int)currentMaxSize) 
            || ((string)m_unitDomainUpDown.SelectedItem != unit))) {
            m_applyButton.Enabled = false;
            long value = ConversionUtilities.ToBytes((long)m_sizeControl.Value,
                                                     (string)m_unitDomainUpDown.SelectedItem);
            // Count before the change, so the completion can report how many copies disappeared.
            m_previousNumberOfShadowCopies = volume.m_numberOfShadowCopies;
            // The operation carries volume name, diff area name, new size in bytes and the
            // callback; the result comes back through SetMaxDiffAreaCompletion.
            SetMaxDiffAreaAsyncOperation op = new SetMaxDiffAreaAsyncOperation(m_ivolume);
            op.VolumeName = volume.m_name;
            op.DiffAreaName = volume.m_diffAreaName;
            op.NewSize = value;
            op.Callback = new AsyncOperationCallback(this.SetMaxDiffAreaCompletion);
            m_ivolume.SetMaxDiffArea(op);
        } else {
            m_configureTableStatusIcon.Image = null;
        }

    }

    /// <summary>
    /// Set max diff area completion
    /// </summary>
    /// <param name="argument"></param>
    public void SetMaxDiffAreaCompletion(AsyncOperation argument)
    {
        // The as-cast yields null for any other operation type.
        SetMaxDiffAreaAsyncOperation op = argument as SetMaxDiffAreaAsyncOperation;

        // See http://msdn.microsoft.com/msdnmag/issues/04/07/CQA/ for why
        // this isn't an elegant method of handling things, but that
        // everything is really mutexed.
        if (InvokeRequired) {
            // kick it over to the owning thread
            BeginInvoke(new SetMaxDiffDelegate(SetMaxDiffAreaCompletion), new object[] { op });

            // BeginInvoke queues the call on the control's thread and returns without waiting; the
            // delegate is bound to the typed overload.
            return;
        }
        // op's static type selects the SetMaxDiffAreaAsyncOperation overload, so this is not a
        // recursive call.
        SetMaxDiffAreaCompletion(op);
    }

    /// <summary>
    /// Set max diff area completion
    /// </summary>
    /// <param name="op"></param>
    public void SetMaxDiffAreaCompletion(SetMaxDiffAreaAsyncOperation op)
    {
        // Runs on the control's thread, either directly or through BeginInvoke.
        try {
            m_applyButton.Enabled = false;
            if (op.Result) {

                // Success shows the ok image and rereads the volume to compare shadow-copy counts.
                m_configureTableStatusIcon.Image = (Bitmap)s_resources.GetObject("ok_25x25");
                TimeInformation.VolumeInformation volume;
                m_ivolume.GetVolumeInformation(out volume);
                ulong newNumberOfShadowCopies = volume.m_numberOfShadowCopies;
                string message = s_resources.GetString("MaxShadowChanged");

                // HACK: should have indicator in tracking session that indicates we are pruning
                //       shadow copies.
                //       should never change number of shadow copies owned by footprint
                //       so we can detect it here.
                if (newNumberOfShadowCopies != m_previousNumberOfShadowCopies) {
                    // E.g. 5 copies before and 3 after gives 2, reported with the multi message; a
                    // difference of 1 uses the single message.
                    long deltaShadowCopies = (long)(m_previousNumberOfShadowCopies - newNumberOfShadowCopies);
                    if (deltaShadowCopies > 1) {
                        message += string.Format(s_resources.GetString("MaxShadowChangedMulti"), deltaShadowCopies);
                    } else {
                        message += s_resources.GetString("MaxShadowChangedOne");
                    }
                }

                m_messagePublisher.Publish(message, false);
            } else if (op.ErrorMessage != null) {
                // A failure without an error message publishes nothing.
                m_messagePublisher.Publish(op.ErrorMessage, true);
            }
        } catch (Exception e) {
            // Exceptions while reading the volume or building the message are published and logged
            // like those in ApplyButtonClick.
            m_messagePublisher.Publish(s_resources.GetString("OperationCannotComplete"), true);
            m_tracer.Log(String.Format(s_resources.GetString("LogException"),
                                       e.Message),
                         e.StackTrace,
                         Tracer.TraceType.Error);
        }
    }

    /// <summary>
    /// Matches the typed overload, so the BeginInvoke call in SetMaxDiffAreaCompletion reaches it.
    /// </summary>
    private delegate void SetMaxDiffDelegate(SetMaxDiffAreaAsyncOperation op);
#endregion
  }
}
