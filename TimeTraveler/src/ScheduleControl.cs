/*
 * Shows and edits the recurring schedule of one volume reached through IVolume, and submits
 * changes as an asynchronous add-schedule operation. Update loads a schedule into
 * m_pendingSchedule and shows the matching mode: Minutes, Hourly, Daily or None. Every user edit
 * runs SetApplyButton, which rebuilds a schedule from the controls with GetScheduleData and
 * compares it with the volume's stored schedule to decide whether Apply is enabled.
 * ApplyButtonClick validates the form, builds the schedule and hands it to the volume; the
 * completion callback is moved onto the UI thread to publish the result. The Set*Schedule helpers
 * write m_pendingSchedule.m_period, and GetScheduleData branches on it, so a mode must be set
 * before form data is read.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace TimeTraveler
{
    /// <summary>
    /// A control holding a six-column grid: period radio buttons down the first column, start-on
    /// and stop-on date pickers across the top row, an Apply button, and one of two detail panels
    /// in the cell at column 1, row 1. Exceptions in its event handlers are published as a generic
    /// error and logged rather than rethrown.
    /// </summary>
    internal class ScheduleControl : Control
    {
        //
        //  Schedule Frequency constants
        //
        private const Int64 c_maxMinuteFrequency = (60 * 24);   // 1 day
        /// <summary>
        /// Upper bound for the shared run-every spinner in Hourly mode, 168 hours. SetHourSchedule
        /// applies it each time Hourly is chosen, because the Minutes mode uses the same spinner
        /// with a different bound.
        /// </summary>
        private const Int64 c_maxHourFrequency = (24 * 7);      // 7 days
        /// <summary>
        /// Upper bound for the daily spinner, applied once when the daily panel is built, because
        /// that spinner belongs to Daily mode alone.
        /// </summary>
        private const Int64 c_maxDailyFrequency = 30;           // 1 month

        //
        //  Management variables
        //
        private TableLayoutPanel m_panel;
        /// <summary>
        /// All four radio buttons sit in m_panel, so checking one unchecks the others; they react
        /// through Click handlers, not CheckedChanged.
        /// </summary>
        private RadioButton m_noneRadioButton;
        private RadioButton m_minuteRadioButton;
        private RadioButton m_hourlyRadioButton;
        private RadioButton m_dailyRadioButton;
        /// <summary>
        /// Detail panel for Minutes, Hourly and None. It shares the cell at column 1, row 1 with
        /// the daily panel, and only one of the two is in m_panel.Controls at a time.
        /// </summary>
        private TableLayoutPanel m_detailsLayout;
        /// <summary>
        /// Detail panel for Daily mode. InitializeComponent does not add it to m_panel; only
        /// ShowScheduleDetailsForDaily inserts it, in place of m_detailsLayout.
        /// </summary>
        private TableLayoutPanel m_detailsDailyLayout;

        /// <summary>
        /// Date pickers with check boxes: unchecked means no start or stop date, which the schedule
        /// stores as DateTime.MinValue.
        /// </summary>
        private DateTimePicker m_startOnDateTimePicker;
        private DateTimePicker m_stopOnDateTimePicker;

        private Label m_duringTheDayLabel;
        private Label m_stopLabel;
        private Label m_startLabel;
        private Label m_runAtLabel;

        private Button m_applyButton;

        private Label m_startAtLabel;
        private Label m_stopAtLabel;
        /// <summary>
        /// Time-of-day pickers used by Minutes and Hourly modes; unchecked maps to
        /// TimeSpan.MinValue in the built schedule.
        /// </summary>
        private DateTimePicker m_startAtDateTimePicker;
        private DateTimePicker m_stopAtDateTimePicker;
        /// <summary>
        /// The daily time picker has no check box, so a Daily schedule always carries a start time.
        /// </summary>
        private DateTimePicker m_startAtDailyDateTimePicker;

        private Label m_runEveryLabel;
        private Label m_runEveryDailyLabel;

        /// <summary>
        /// Run-every spinner shared by Minutes and Hourly; its Maximum changes with the mode, 1440
        /// for minutes and 168 for hours.
        /// </summary>
        private NumericUpDown m_runEveryNumericUpDown;
        private NumericUpDown m_runEveryDailyNumericUpDown;

        private Label m_unitLabel;
        private Label m_unitDailyLabel;

        private StoragePanel m_storagePanel;

        /// <summary>
        /// Resource strings shared by all instances: labels, messages, log formats and the format
        /// strings that build schedule names.
        /// </summary>
        private static System.ComponentModel.ComponentResourceManager s_resources =
            new System.ComponentModel.ComponentResourceManager(typeof(TimeTraveler));

        /// <summary>
        /// The schedule being edited. Its m_period records the selected mode and steers
        /// GetScheduleData; ApplyButtonClick overwrites its other fields with form data.
        /// </summary>
        private TimeInformation.VolumeSchedule    m_pendingSchedule;
        /// <summary>
        /// Set by ApplyButtonClick. The next SetApplyButton call clears the flag instead of
        /// clearing the status line, so the message published for the apply survives one later
        /// control change.
        /// </summary>
        private bool                m_performingOperation;

        private IVolume             m_ivolume;
        private MessagePublisher    m_messagePublisher;
        /// <summary>
        /// Logs caught exceptions, with their stack traces, to file and console.
        /// </summary>
        private Tracer              m_tracer;

        /// <summary>
        /// One font object shared by every date-time picker.
        /// </summary>
        private Font m_dateTimePickerFont = new Font("Segoe UI", 9.25F, FontStyle.Regular, GraphicsUnit.Point, 0);

        # region Constructors

        /// <summary>
        /// Order matters: the pending schedule gets defaults first, then the controls are built,
        /// and only then are handlers attached, so values assigned while building controls do not
        /// run SetApplyButton against half-built state.
        /// </summary>
        public ScheduleControl(        
            IVolume ivolume,
            MessagePublisher messagePublisher,
            TraceForm traceForm)
        {
            m_ivolume = ivolume;
            m_messagePublisher = messagePublisher;
            m_tracer = new Tracer(s_resources.GetString("ProductName"), traceForm);

            // Initialize the pending schedule
            //
            ResetVolumeSchedule(ref m_pendingSchedule);

            //
            // Sets the form's data
            //
            InitializeComponent();

            //
            // Hook up the event handlers
            //
            this.m_noneRadioButton.Click        += new System.EventHandler(NoneScheduleSelected);
            // Update detaches these Click handlers while it sets Checked, so loading a schedule
            // does not count as a user choice.
            this.m_minuteRadioButton.Click      += new System.EventHandler(MinuteScheduleSelected);
            this.m_hourlyRadioButton.Click      += new System.EventHandler(HourlyScheduleSelected);
            this.m_dailyRadioButton.Click       += new System.EventHandler(DailyScheduleSelected);
            this.m_applyButton.Click            += new System.EventHandler(ApplyButtonClick);

            // Checking the time picker will enable the apply button
            m_startOnDateTimePicker.ValueChanged        += new System.EventHandler(SetApplyButton);
            // Any change to a date, time or frequency control re-evaluates whether Apply should be
            // enabled.
            m_stopOnDateTimePicker.ValueChanged         += new System.EventHandler(SetApplyButton);
            m_startAtDateTimePicker.ValueChanged        += new System.EventHandler(SetApplyButton);
            m_stopAtDateTimePicker.ValueChanged         += new System.EventHandler(SetApplyButton);
            m_runEveryNumericUpDown.ValueChanged        += new System.EventHandler(SetApplyButton);
            m_runEveryDailyNumericUpDown.ValueChanged   += new System.EventHandler(SetApplyButton);
            m_startAtDailyDateTimePicker.ValueChanged   += new System.EventHandler(SetApplyButton);

            // Both detail panels share one paint handler, which draws a thin gray border around
            // them.
            m_detailsLayout.Paint       += new PaintEventHandler(DetailsLayoutPaint);
            m_detailsDailyLayout.Paint  += new PaintEventHandler(DetailsLayoutPaint);
        }
        # endregion Constructors

        # region Public Functions

        /// <summary>
        /// Updates the display
        /// </summary>
        /// <param name="volumeSchedule">Schedule to get update data from.</param>
        public void Update(
            TimeInformation.VolumeSchedule volumeSchedule)
        {
            // Takes the given schedule as the one being edited; the period checks below read the
            // argument, not m_pendingSchedule.
            m_pendingSchedule = volumeSchedule;

            // A null schedule name marks a missing schedule; it is replaced by defaults: period
            // None, frequency 1, empty name, no dates or times.
            if (m_pendingSchedule.m_scheduleName == null)
            {
                ResetVolumeSchedule(ref m_pendingSchedule);
            }

            // Each branch runs its Set*Schedule helper first, which sets
            // m_pendingSchedule.m_period and fills the controls from m_pendingSchedule. It then
            // checks the matching radio button with that button's Click handler detached.
            if (volumeSchedule.m_period == "Minutes")
            {
                this.SetMinuteSchedule();
                m_minuteRadioButton.Click -= new System.EventHandler(this.MinuteScheduleSelected);
                m_minuteRadioButton.Checked = true;
                m_minuteRadioButton.Click += new System.EventHandler(this.MinuteScheduleSelected);
                return;
            }
            if (volumeSchedule.m_period == "Hourly")
            {
                this.SetHourSchedule();
                m_hourlyRadioButton.Click -= new System.EventHandler(this.HourlyScheduleSelected);
                m_hourlyRadioButton.Checked = true;
                m_hourlyRadioButton.Click += new System.EventHandler(this.HourlyScheduleSelected);
                return;
            }

            if (volumeSchedule.m_period == "Daily")
            {
                this.SetDailySchedule();
                m_dailyRadioButton.Click -= new System.EventHandler(this.DailyScheduleSelected);
                m_dailyRadioButton.Checked = true;
                m_dailyRadioButton.Click += new System.EventHandler(this.DailyScheduleSelected);
                return;
            }

            // A null period is shown the same way as an explicit None.
            if (volumeSchedule.m_period == null || volumeSchedule.m_period == "None")
            {
                this.SetNoneSchedule();
                m_noneRadioButton.Click -= new System.EventHandler(this.NoneScheduleSelected);
                m_noneRadioButton.Checked = true;
                m_noneRadioButton.Click += new System.EventHandler(this.NoneScheduleSelected);
                return;
            }

            // Any other period string shows the None layout without changing which radio button is
            // checked.
            this.SetNoneSchedule();
        }
        #endregion Public Functions

        #region Private Functions

        /// <summary>
        /// Enables Apply only when the form describes something other than the stored schedule. If
        /// GetScheduleData fails, for example because the start date is after the stop date, the
        /// button keeps its current state; that failure publishes its own message.
        /// </summary>
        private void SetApplyButton(object sender, EventArgs arguments)
        {
            try
            {
                // Ordinary edits clear the status line; the first call after an apply only resets
                // the flag.
                if (!m_performingOperation)
                {
                    m_messagePublisher.Publish("", false);
                }
                else
                {
                    m_performingOperation = false;
                }

                TimeInformation.VolumeSchedule volumeSchedule;
                // With no stored schedule there is nothing to compare against, so any selected
                // period other than None makes Apply available.
                if (!m_ivolume.GetVolumeSchedule(out volumeSchedule))
                {
                    m_applyButton.Enabled = !m_noneRadioButton.Checked;
                    return;
                }

                // Normalizes a nameless stored schedule with the same defaults GetScheduleData
                // uses for None, so a None form can compare equal to it.
                if (volumeSchedule.m_scheduleName == null)
                {
                    ResetVolumeSchedule(ref volumeSchedule);
                }

                // A fresh schedule, so fields that GetScheduleData does not write for the chosen
                // mode keep their default values.
                TimeInformation.VolumeSchedule pendingSchedule = new TimeInformation.VolumeSchedule();
                if (GetScheduleData(ref pendingSchedule))
                {
                    // CompareVolumeSchedules returns true for identical schedules, so Apply is
                    // enabled exactly when they differ.
                    if (!CompareVolumeSchedules(
                        ref volumeSchedule,
                        ref pendingSchedule))
                    {
                        m_applyButton.Enabled = true;
                    }
                    else
                    {
                        m_applyButton.Enabled = false;
                    }
                }
            }
            catch (Exception exception)
            {
                // The user sees a generic message while the log gets the exception text and stack
                // trace; the other handlers here follow the same pattern.
                m_messagePublisher.Publish(
                    s_resources.GetString("OperationCannotComplete"),
                    true);
                m_tracer.Log(
                    string.Format(
                    s_resources.GetString("LogException"),
                    exception.Message),
                    exception.StackTrace,
                    Tracer.TraceType.FileAndConsole);
            }
        }
     
        /// <summary>
        /// Initializes minute options
        /// </summary>
        private void MinuteScheduleSelected(object sender, EventArgs arguments)
        {
            try
            {
                // The mode must be set before SetApplyButton runs, because GetScheduleData inside
                // it reads m_pendingSchedule.m_period to decide which controls to read.
                SetMinuteSchedule();
                SetApplyButton(null, null);
            }
            catch (Exception exception)
            {
                m_messagePublisher.Publish(
                    s_resources.GetString("OperationCannotComplete"),
                    true);
                m_tracer.Log(
                    string.Format(
                    s_resources.GetString("LogException"),
                    exception.Message),
                    exception.StackTrace,
                    Tracer.TraceType.FileAndConsole);
            }
        }

        /// <summary>
        /// Initializes hourly options
        /// </summary>
        private void HourlyScheduleSelected(object sender, EventArgs arguments)
        {
            try
            {
                // Same order as the minute handler; SetHourSchedule lowers the spinner bound to
                // 168 before the frequency is loaded.
                SetHourSchedule();
                SetApplyButton(null, null);
            }
            catch (Exception exception)
            {
                m_messagePublisher.Publish(
                    s_resources.GetString("OperationCannotComplete"),
                    true);
                m_tracer.Log(
                    string.Format(
                    s_resources.GetString("LogException"),
                    exception.Message),
                    exception.StackTrace,
                    Tracer.TraceType.FileAndConsole);
            }
        }

        /// <summary>
        /// Initializes daily options
        /// </summary>
        private void DailyScheduleSelected(object sender, EventArgs arguments)
        {
            try
            {
                // Switches in the daily panel before Apply is re-evaluated, so the daily spinner
                // and time picker are read.
                SetDailySchedule();
                SetApplyButton(null, null);
            }
            catch (Exception exception)
            {
                m_messagePublisher.Publish(
                    s_resources.GetString("OperationCannotComplete"),
                    true);
                m_tracer.Log(
                    string.Format(
                    s_resources.GetString("LogException"),
                    exception.Message),
                    exception.StackTrace,
                    Tracer.TraceType.FileAndConsole);
            }
        }

        /// <summary>
        /// Hides the schedule control
        /// </summary>
        private void NoneScheduleSelected(object sender, EventArgs arguments)
        {
            try
            {
                // In None mode the form builds a default schedule. Apply is enabled only when a
                // different schedule is stored, which is what removing a schedule needs; with
                // nothing stored and None checked it stays disabled.
                SetNoneSchedule();
                SetApplyButton(null, null);
            }
            catch (Exception exception)
            {
                m_messagePublisher.Publish(
                    s_resources.GetString("OperationCannotComplete"),
                    true);
                m_tracer.Log(
                    string.Format(
                    s_resources.GetString("LogException"),
                    exception.Message),
                    exception.StackTrace,
                    Tracer.TraceType.FileAndConsole);
            }
        }

        /// <summary>
        /// Produces a schedule
        /// </summary>
        private void ApplyButtonClick(object sender, System.EventArgs arguments)
        {
            try
            {
                // Set first, so the next SetApplyButton call keeps the message published by this
                // apply.
                m_performingOperation = true;
                m_messagePublisher.Busy(true);

                string driveLetter = "";
                TimeInformation.VolumeInformation volumeInformation;
                // Without volume information or a drive letter there is nothing to schedule, and
                // the method returns without a message.
                if (!m_ivolume.GetVolumeInformation(out volumeInformation))
                {
                    return;
                }
                driveLetter = volumeInformation.m_driveLetter;

                if (driveLetter.Length == 0)
                {
                    return;
                }

                // Check the initial schedule
                //
                TimeInformation.VolumeSchedule volumeSchedule;
                // A false result means there is no existing schedule to compare with or replace.
                bool haveVolumeSchedule = m_ivolume.GetVolumeSchedule(
                    out volumeSchedule);

                //
                // Verify the start/stop dates and start/stop times parameters
                //
                if (m_stopAtDateTimePicker.Checked && !m_startAtDateTimePicker.Checked)
                {
                    m_messagePublisher.Publish(
                        s_resources.GetString("ScheduleErrorStopDate"),
                        true);
                    return;
                }
                
                // These time checks read the pickers directly whatever the period; the daily panel
                // has its own time picker.
                if (m_startAtDateTimePicker.Checked && m_stopAtDateTimePicker.Checked)
                {
                    // Only the time of day is compared, and equal times are rejected: start 08:00
                    // with stop 08:00 fails, and so does start 09:00 with stop 08:00.
                    if (m_startAtDateTimePicker.Value.TimeOfDay >= m_stopAtDateTimePicker.Value.TimeOfDay)
                    {
                        m_messagePublisher.Publish(
                        s_resources.GetString("ScheduleErrorStartTime"),
                           true);
                        return;
                    }
                }

                //
                // Get the data from the form
                //
                if(!GetScheduleData(ref m_pendingSchedule))
                {
                    // GetScheduleData has already published its error, such as a start date after
                    // the stop date, before returning false.
                    return;
                }

                //
                // Create a new schedule and add it
                //
                AddScheduleAsyncOperation op = new AddScheduleAsyncOperation(m_ivolume);

                // Verify that current does not equal pending
                //
                if (haveVolumeSchedule)
                {
                    // An unchanged schedule produces an informational message, and no operation is
                    // sent.
                    if (CompareVolumeSchedules(ref volumeSchedule, ref m_pendingSchedule))
                    {
                        // No Change
                        m_messagePublisher.Publish(
                            s_resources.GetString("ScheduleErrorNoChange"),
                            false);
                        return;
                    }

                    // The existing schedule is replaced, so its name goes on the operation for
                    // removal. The completion handler uses this, together with the new name, to
                    // choose its message.
                    op.NameToRemove = volumeSchedule.m_scheduleName;
                }

                //
                // Handle a minute interval by using seconds
                //
                TimeInformation.VolumeSchedule schedule = m_pendingSchedule;
                if (schedule.m_period == "Minutes")
                {
                    // The minute schedule is sent in seconds. For example, every 15 "Minutes"
                    // becomes every 900 "Seconds". This runs after the comparison and after
                    // GetScheduleData, so the comparison uses the form's "Minutes" units, and
                    // only the copy sent is converted: m_pendingSchedule keeps the form's units.
                    schedule.m_period = "Seconds";
                    schedule.m_frequency *= 60;
                }

                // The operation may finish on another thread; the callback moves the result onto
                // the UI thread.
                op.Callback = new AsyncOperationCallback(ApplyButtonClickCompletion);
                // In None mode GetScheduleData does not rewrite m_volumeName, so this keeps the
                // volume name from the schedule last passed to Update.
                op.Name = m_pendingSchedule.m_volumeName;
                op.Schedule = schedule;
                m_ivolume.AddSchedule(op);

            }
            catch (Exception exception)
            {
                m_messagePublisher.Publish(
                    s_resources.GetString("OperationCannotComplete"),
                    true);
                m_tracer.Log(
                    string.Format(
                    s_resources.GetString("LogException"),
                    exception.Message),
                    exception.StackTrace,
                    Tracer.TraceType.FileAndConsole);
            }
        }

        /// <summary>
        /// Handles main thread invokation
        /// </summary>
        private void ApplyButtonClickCompletion(AsyncOperation argument)
        {
            AddScheduleAsyncOperation op = argument as AddScheduleAsyncOperation;

            // Off the UI thread, the completion is queued with BeginInvoke and this call returns
            // without waiting. On the UI thread the call binds to the overload taking
            // AddScheduleAsyncOperation, because op has that static type; it is not recursion.
            if (InvokeRequired)
            {
                // The delegate's parameter type makes the queued call land on the typed overload
                // below.
                BeginInvoke(new ApplyButtonClickDelegate(ApplyButtonClickCompletion), new object[] { op });
            }
            else
            {
                ApplyButtonClickCompletion(op);
            }
        }

        /// <summary>
        /// Matches the typed completion overload, so BeginInvoke can bind to it.
        /// </summary>
        private delegate void ApplyButtonClickDelegate(AddScheduleAsyncOperation op);

        /// <summary>
        /// Performs update on main thread
        /// </summary>
        private void ApplyButtonClickCompletion(AddScheduleAsyncOperation op)
        {
            // Picks the success message from what was replaced and what was sent. A removed name
            // with an empty new name means Remove: None over an existing schedule. No removed name
            // with a non-empty new name means Added. Everything else means Modify; for example,
            // Daily applied over a stored Hourly schedule has both names.
            if (op.Result)
            {
                string messageResource;
                if (op.NameToRemove != null &&
                    (op.Schedule.m_scheduleName == null || op.Schedule.m_scheduleName.Length == 0))
                {
                    messageResource = "ScheduleInfoRemove";
                }
                else
                    if (op.NameToRemove == null
                        && op.Schedule.m_scheduleName != null
                        && op.Schedule.m_scheduleName.Length > 0)
                    {
                        messageResource =  "ScheduleInfoAdded";
                    }
                    else
                    {
                            messageResource =  "ScheduleInfoModify";
                    }

                // Each success message is a format string filled with the volume's drive letter.
                m_messagePublisher.Publish(
                    string.Format(
                        s_resources.GetString(messageResource),
                        m_ivolume.GetDriveLetter()),
                    false);
                // Stays disabled until a later edit makes SetApplyButton re-evaluate it.
                m_applyButton.Enabled = false;
            }
            else
            {
                // A failure without an error message publishes nothing.
                if (op.ErrorMessage != null)
                {
                    m_messagePublisher.Publish(op.ErrorMessage, true);
                }
            }
        }

        # region Graphical support functions

        /// <summary>
        /// Draws a line around the details layout panel
        /// </summary>
        /// <param name="sender">Sender object reference</param>
        /// <param name="arguments">Variables with drawing information</param>
        private void DetailsLayoutPaint(
            object sender,
            PaintEventArgs arguments)
        {
            try
            {
                Graphics g = arguments.Graphics;
                // Scales one-pixel adjustments for the display's DPI.
                DpiScale dpiScale = new DpiScale(g);
                Control control = sender as Control;
                Rectangle rectangle = control.ClientRectangle;

                // when TableLayoutPanelCellBorderStyle is None, the X and Y for the display rectangle are set 1 pixel off
                // the drawing kludge is to detect this and ignore the paint
                if (rectangle.X != 0 && rectangle.Y != 0)
                {
                    // Skips painting when the client rectangle's origin is offset, as the comment
                    // above describes.
                    return;
                }

                // A GDI+ pen of width 0 always draws exactly one pixel wide, whatever the
                // transform.
                using (Pen pen = new Pen(Color.Gray, 0))
                {
                    pen.Alignment = PenAlignment.Outset;
                    pen.DashStyle = DashStyle.Solid;
                    // DrawRectangle draws out to X + Width and Y + Height. Shrinking by one scaled
                    // pixel keeps the right and bottom edges inside the client area, where they
                    // stay visible.
                    rectangle.Height = rectangle.Height - dpiScale.ScaleY(1);
                    rectangle.Width = rectangle.Width - dpiScale.ScaleX(1);
                    g.DrawRectangle(pen, rectangle);
                }
            }
            catch (Exception exception)
            {
                m_messagePublisher.Publish(
                        s_resources.GetString("OperationCannotComplete"),
                        true);
                m_tracer.Log(string.Format(s_resources.GetString("LogException"), exception.Message), 
                    exception.StackTrace, 
                    Tracer.TraceType.FileAndConsole);
            }
        }

        # endregion Graphical support functions

        /// <summary>
        /// Creates the controls and lays them out.
        /// </summary>     
        private void InitializeComponent()
        {
            this.m_panel = new System.Windows.Forms.TableLayoutPanel();
            this.m_noneRadioButton = new System.Windows.Forms.RadioButton();
            this.m_minuteRadioButton = new System.Windows.Forms.RadioButton();
            this.m_hourlyRadioButton = new System.Windows.Forms.RadioButton();
            this.m_dailyRadioButton = new System.Windows.Forms.RadioButton();
            this.m_detailsLayout = new System.Windows.Forms.TableLayoutPanel();
            this.m_detailsDailyLayout = new System.Windows.Forms.TableLayoutPanel();
            this.m_startOnDateTimePicker = new System.Windows.Forms.DateTimePicker();
            this.m_stopOnDateTimePicker = new System.Windows.Forms.DateTimePicker();
            this.m_duringTheDayLabel = new System.Windows.Forms.Label();
            this.m_stopLabel = new System.Windows.Forms.Label();
            this.m_startLabel = new System.Windows.Forms.Label();
            this.m_runAtLabel = new System.Windows.Forms.Label();
            this.m_applyButton = new System.Windows.Forms.Button();
            this.m_startAtLabel = new System.Windows.Forms.Label();
            this.m_stopAtLabel = new System.Windows.Forms.Label();
            this.m_startAtDateTimePicker = new System.Windows.Forms.DateTimePicker();
            this.m_stopAtDateTimePicker = new System.Windows.Forms.DateTimePicker();
            this.m_startAtDailyDateTimePicker = new System.Windows.Forms.DateTimePicker();
            this.m_runEveryLabel = new System.Windows.Forms.Label();
            this.m_runEveryDailyLabel = new System.Windows.Forms.Label();
            this.m_runEveryNumericUpDown = new System.Windows.Forms.NumericUpDown();
            this.m_runEveryDailyNumericUpDown = new System.Windows.Forms.NumericUpDown();
            this.m_unitLabel = new System.Windows.Forms.Label();
            this.m_unitDailyLabel = new System.Windows.Forms.Label();

            this.m_storagePanel = new StoragePanel();

            //
            // Main Panel
            //
            this.Controls.Add(this.m_panel);
            this.m_panel.BackColor = System.Drawing.SystemColors.ControlLightLight;
            this.m_panel.ColumnCount = 6;
            this.m_panel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 90F));
            this.m_panel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 105F));
            this.m_panel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 126F));
            this.m_panel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 60F));
            this.m_panel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 118F));
            this.m_panel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 120F));

            this.m_panel.RowCount = 7;
            this.m_panel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 50F));
            this.m_panel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 30F));
            this.m_panel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 30F));
            this.m_panel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 30F));
            this.m_panel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 30F));
            this.m_panel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 70F));
            this.m_panel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));

            this.m_panel.Controls.Add(m_dailyRadioButton, 0, 3);

            this.m_panel.Controls.Add(m_hourlyRadioButton, 0, 2);

            this.m_panel.Controls.Add(m_startLabel, 1, 0);
            this.m_panel.Controls.Add(m_startOnDateTimePicker, 2, 0);

            this.m_panel.Controls.Add(m_applyButton, 5, 5);

            this.m_panel.Controls.Add(m_detailsLayout, 1, 1);

            this.m_panel.Controls.Add(m_noneRadioButton, 0, 4);

            this.m_panel.Controls.Add(m_stopOnDateTimePicker, 4, 0);
            this.m_panel.Controls.Add(m_stopLabel, 3, 0);

            this.m_panel.Controls.Add(m_minuteRadioButton, 0, 1);

            // 
            // m_panel
            // 
            this.m_panel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.m_panel.Location = new System.Drawing.Point(2, 40);
            this.m_panel.Margin = new System.Windows.Forms.Padding(2);
            this.m_panel.Name = "m_panel";
            this.m_panel.AutoSize = true;
            this.m_panel.Size = new System.Drawing.Size((600 + 10), 120 + 19);
            this.m_panel.TabIndex = 0;

            this.m_startLabel.AutoSize = true;
            this.m_startLabel.Enabled = false;
            this.m_startLabel.Margin = new System.Windows.Forms.Padding(2, 9, 3, 10);
            this.m_startLabel.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
            this.m_startLabel.Name = "m_startLabel";
            this.m_startLabel.Size = new System.Drawing.Size(56, 22);
            this.m_startLabel.TabIndex = 5;
            this.m_startLabel.Text = s_resources.GetString("SnapshotConfirmationFormStartSchedule");

            // m_startOnDateTimePicker
            // 
            this.m_startOnDateTimePicker.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
            this.m_startOnDateTimePicker.Enabled = false;
            this.m_startOnDateTimePicker.Format = System.Windows.Forms.DateTimePickerFormat.Short;
            this.m_startOnDateTimePicker.Location = new System.Drawing.Point(173, 7);
            this.m_startOnDateTimePicker.Margin = new System.Windows.Forms.Padding(0, 3, 3, 8);
            this.m_startOnDateTimePicker.Name = "m_startOnDateTimePicker";
            this.m_startOnDateTimePicker.Size = new System.Drawing.Size(118, 23);
            this.m_startOnDateTimePicker.TabIndex = 6;
            this.m_startOnDateTimePicker.ShowCheckBox = true;
            this.m_startOnDateTimePicker.Font = m_dateTimePickerFont;

            // 
            // m_dailyRadioButton
            // 
            this.m_dailyRadioButton.AutoSize = true;
            this.m_dailyRadioButton.Location = new System.Drawing.Point(20, 62);
            this.m_dailyRadioButton.Margin = new System.Windows.Forms.Padding(20, 3, 3, 3);
            this.m_dailyRadioButton.Name = " m_dailyRadioButton";
            this.m_dailyRadioButton.Size = new System.Drawing.Size(75, 21);
            this.m_dailyRadioButton.TabIndex = 2;
            this.m_dailyRadioButton.Text = "Daily";
            this.m_dailyRadioButton.UseVisualStyleBackColor = true;

            // 
            // m_hourlyRadioButton
            // 
            this.m_hourlyRadioButton.AutoSize = true;
            this.m_hourlyRadioButton.Location = new System.Drawing.Point(20, 36);
            this.m_hourlyRadioButton.Margin = new System.Windows.Forms.Padding(20, 3, 3, 3);
            this.m_hourlyRadioButton.Name = "m_hourlyRadioButton";
            this.m_hourlyRadioButton.Size = new System.Drawing.Size(59, 22);
            this.m_hourlyRadioButton.TabIndex = 4;
            this.m_hourlyRadioButton.Text = s_resources.GetString("Hourly");
            this.m_hourlyRadioButton.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.m_hourlyRadioButton.UseCompatibleTextRendering = true;
            this.m_hourlyRadioButton.UseVisualStyleBackColor = true;

            //
            // m_applyButton
            //
            this.m_applyButton.Enabled = false;
            this.m_applyButton.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
            this.m_applyButton.Margin = new System.Windows.Forms.Padding(0, 0, 14, 12);
            this.m_applyButton.Name = "m_applyButton";
            this.m_panel.SetRowSpan(this.m_applyButton, 2);
            this.m_applyButton.Size = new System.Drawing.Size(70, 25);
            this.m_applyButton.TabIndex = 7;
            this.m_applyButton.Text = s_resources.GetString("Apply");
            this.m_applyButton.UseVisualStyleBackColor = true;

            // 
            // m_detailsLayout
            // 
            this.m_panel.SetColumnSpan(this.m_detailsLayout, 4);
            this.m_detailsLayout.RowCount = 5;
            this.m_detailsLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 20F));
            this.m_detailsLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 20F));
            this.m_detailsLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 20F));
            this.m_detailsLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 20F));
            this.m_detailsLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 20F));
            this.m_detailsLayout.ColumnCount = 4;
            this.m_detailsLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 16F));
            this.m_detailsLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 12F));
            this.m_detailsLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 18F));
            this.m_detailsLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 54F));
            this.m_detailsLayout.Dock = System.Windows.Forms.DockStyle.Fill;
            this.m_detailsLayout.AutoSize = true;
            this.m_detailsLayout.ForeColor = System.Drawing.SystemColors.ActiveCaptionText;
            this.m_detailsLayout.Location = new System.Drawing.Point(101, 41);
            this.m_detailsLayout.Margin = new System.Windows.Forms.Padding(3, 3, 0, 12);
            this.m_detailsLayout.Name = "m_detailsLayout";
            this.m_detailsLayout.Padding = new System.Windows.Forms.Padding(9, 9, 9, 9);
            this.m_panel.SetRowSpan(this.m_detailsLayout, 5);
            this.m_detailsLayout.TabIndex = 8;
            
            // 
            // m_detailsDailyLayout
            // 
            this.m_panel.SetColumnSpan(this.m_detailsDailyLayout, 4);
            this.m_detailsDailyLayout.RowCount = 3;
            this.m_detailsDailyLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 20F));
            this.m_detailsDailyLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 20F));
            this.m_detailsDailyLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 60F));
            this.m_detailsDailyLayout.ColumnCount = 4;
            this.m_detailsDailyLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 16F));
            this.m_detailsDailyLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 12F));
            this.m_detailsDailyLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 14F));
            this.m_detailsDailyLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 58F));
            this.m_detailsDailyLayout.Dock = System.Windows.Forms.DockStyle.Fill;
            this.m_detailsDailyLayout.ForeColor = System.Drawing.SystemColors.ActiveCaptionText;
            this.m_detailsDailyLayout.Location = new System.Drawing.Point(101, 41);
            this.m_detailsDailyLayout.Margin = new System.Windows.Forms.Padding(3, 3, 0, 12);
            this.m_detailsDailyLayout.Name = "m_detailsDailyLayout";
            this.m_detailsDailyLayout.Padding = new System.Windows.Forms.Padding(9, 9, 9, 9);
            this.m_panel.SetRowSpan(this.m_detailsDailyLayout, 5);
            this.m_detailsDailyLayout.TabIndex = 8;
            
            // 
            // m_noneRadioButton
            // 
            this.m_noneRadioButton.AutoSize = true;
            this.m_noneRadioButton.Checked = true;
            this.m_noneRadioButton.Location = new System.Drawing.Point(20, 114);
            this.m_noneRadioButton.Margin = new System.Windows.Forms.Padding(20, 3, 3, 3);
            this.m_noneRadioButton.Name = "m_noneRadioButton";
            this.m_noneRadioButton.Size = new System.Drawing.Size(54, 19);
            this.m_noneRadioButton.TabIndex = 9;
            this.m_noneRadioButton.TabStop = true;
            this.m_noneRadioButton.Text = s_resources.GetString("None");
            this.m_noneRadioButton.UseVisualStyleBackColor = true;
           

            // 
            // m_stopOnDateTimePicker
            // 
            this.m_stopOnDateTimePicker.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
            this.m_stopOnDateTimePicker.Enabled = false;
            this.m_stopOnDateTimePicker.Format = System.Windows.Forms.DateTimePickerFormat.Short;
            this.m_stopOnDateTimePicker.Location = new System.Drawing.Point(364, 7);
            this.m_stopOnDateTimePicker.Margin = new System.Windows.Forms.Padding(0, 3, 0, 8);
            this.m_stopOnDateTimePicker.Name = "m_stopOnDateTimePicker";
            this.m_stopOnDateTimePicker.Size = new System.Drawing.Size(118, 23);
            this.m_stopOnDateTimePicker.TabIndex = 10;
            this.m_stopOnDateTimePicker.ShowCheckBox = true;
            this.m_stopOnDateTimePicker.Font = m_dateTimePickerFont;

            // 
            // m_stopLabel
            // 
            this.m_stopLabel.AutoSize = true;
            this.m_stopLabel.Enabled = false;
            this.m_stopLabel.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
            this.m_stopLabel.Margin = new System.Windows.Forms.Padding(5, 9, 3, 10);
            this.m_stopLabel.Name = " m_stopLabel";
            this.m_stopLabel.Size = new System.Drawing.Size(56, 22);
            this.m_stopLabel.TabIndex = 11;
            this.m_stopLabel.Text = s_resources.GetString("StopOn");
            

            // 
            // m_minuteRadioButton
            // 
            this.m_minuteRadioButton.AutoSize = true;
            this.m_minuteRadioButton.Location = new System.Drawing.Point(20, 10);
            this.m_minuteRadioButton.Margin = new System.Windows.Forms.Padding(20, 3, 3, 3);
            this.m_minuteRadioButton.Name = "m_minuteRadioButton";
            this.m_minuteRadioButton.Size = new System.Drawing.Size(68, 19);
            this.m_minuteRadioButton.TabIndex = 12;
            this.m_minuteRadioButton.TabStop = true;
            this.m_minuteRadioButton.Text = "Minutes";
            this.m_minuteRadioButton.UseVisualStyleBackColor = true;
           

            // Create the schedule details
            //
            CreateScheduleDetails();
            CreateScheduleDetailsForDaily();
        }

        /// <summary>
        /// Creates the layout for the details panel
        /// </summary>
        private void CreateScheduleDetails()
        {
            //
            // Row 0
            //
            // During the day
            //
            m_detailsLayout.SetColumnSpan(m_duringTheDayLabel, 3);
            // The heading spans three columns of row 0, above the start, stop and frequency rows.
            this.m_duringTheDayLabel.Text = s_resources.GetString("DuringTheDay");
            this.m_duringTheDayLabel.AutoSize = true;
            this.m_duringTheDayLabel.Margin = new System.Windows.Forms.Padding(0, 5, 0, 0);
            this.m_detailsLayout.Controls.Add(m_duringTheDayLabel, 0, 0);

            //
            // Row 1
            //
            // Start at
            //
            this.m_startAtLabel.Text = s_resources.GetString("ScheduleStartAtLabel");
            // Right anchoring pushes each row label against its picker in the next column.
            this.m_startAtLabel.AutoSize = true;
            this.m_startAtLabel.Anchor = System.Windows.Forms.AnchorStyles.Right;
            this.m_startAtLabel.Margin = new System.Windows.Forms.Padding(0, 0, 3, 0);
            this.m_detailsLayout.Controls.Add(m_startAtLabel, 0, 1);

            this.m_detailsLayout.SetColumnSpan(m_startAtDateTimePicker, 2);
            this.m_startAtDateTimePicker.Size = new System.Drawing.Size(144, 30);
            this.m_startAtDateTimePicker.Format = System.Windows.Forms.DateTimePickerFormat.Time;
            this.m_startAtDateTimePicker.ShowUpDown = true;
            this.m_startAtDateTimePicker.ShowCheckBox = true;
            // Starts unchecked, meaning no start time, which matches the TimeSpan.MinValue default
            // of a reset schedule.
            this.m_startAtDateTimePicker.Checked = false;
            this.m_startAtDateTimePicker.Font = m_dateTimePickerFont;
            this.m_detailsLayout.Controls.Add(m_startAtDateTimePicker, 1, 1);

            //
            // Row 2
            //
            // Stop at
            //
            this.m_stopAtLabel.Text = s_resources.GetString("ScheduleStopAtLabel");
            this.m_stopAtLabel.AutoSize = true;
            this.m_stopAtLabel.Anchor = System.Windows.Forms.AnchorStyles.Right;
            this.m_stopAtLabel.Margin = new System.Windows.Forms.Padding(0, 0, 3, 0);
            this.m_detailsLayout.Controls.Add(m_stopAtLabel, 0, 2);

            this.m_detailsLayout.SetColumnSpan(m_stopAtDateTimePicker, 2);
            this.m_stopAtDateTimePicker.Format = System.Windows.Forms.DateTimePickerFormat.Time;
            this.m_stopAtDateTimePicker.ShowUpDown = true;
            this.m_stopAtDateTimePicker.Size = new System.Drawing.Size(144, 30);
            this.m_stopAtDateTimePicker.ShowCheckBox = true;
            // Unchecked by default, meaning no stop time.
            this.m_stopAtDateTimePicker.Checked = false;
            this.m_stopAtDateTimePicker.Font = m_dateTimePickerFont;
            this.m_detailsLayout.Controls.Add(m_stopAtDateTimePicker, 1, 2);

            //
            // Row 3
            //
            // Run every 
            //
            this.m_runEveryLabel.Anchor = System.Windows.Forms.AnchorStyles.Right;
            this.m_runEveryLabel.Margin = new System.Windows.Forms.Padding(0, 0, 3, 0);
            this.m_runEveryLabel.Text = s_resources.GetString("ScheduleEveryLabel");
            this.m_runEveryLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.m_runEveryLabel.AutoSize = true;

            // Only the minimum is fixed here. The maximum is set per mode by SetMinuteSchedule and
            // SetHourSchedule before any value is loaded.
            this.m_runEveryNumericUpDown.Minimum = 1;
            this.m_runEveryNumericUpDown.Size = new System.Drawing.Size(42, 30);
            this.m_runEveryNumericUpDown.Margin = new System.Windows.Forms.Padding(3, 5, 0, 0);
            this.m_runEveryNumericUpDown.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;

            // 
            // m_unitLabel
            // 
            this.m_unitLabel.Margin = new System.Windows.Forms.Padding(0, 8, 0, 0);
            this.m_unitLabel.AutoSize = true;

            // Cells are given as column, then row; the run-every label, spinner and unit label
            // fill columns 0 to 2 of row 3.
            this.m_detailsLayout.Controls.Add(m_runEveryLabel, 0, 3);
            this.m_detailsLayout.Controls.Add(m_runEveryNumericUpDown, 1, 3);
            this.m_detailsLayout.Controls.Add(m_unitLabel, 2, 3);
        }

        /// <summary>
        /// Creates the layout for the daily details panel
        /// </summary>
        private void CreateScheduleDetailsForDaily()
        {
            //
            // Row 1
            //
            // Run at
            //
            this.m_runAtLabel.Text = s_resources.GetString("ScheduleRunAtLabel");
            this.m_runAtLabel.AutoSize = true;
            this.m_runAtLabel.Anchor = System.Windows.Forms.AnchorStyles.Right;
            this.m_runAtLabel.Margin = new System.Windows.Forms.Padding(0, 5, 5, 5);
            this.m_detailsDailyLayout.Controls.Add(m_runAtLabel, 0, 1);

            this.m_detailsDailyLayout.SetColumnSpan(m_startAtDailyDateTimePicker, 2);
            this.m_startAtDailyDateTimePicker.Size = new System.Drawing.Size(110, 30);
            this.m_startAtDailyDateTimePicker.Format = System.Windows.Forms.DateTimePickerFormat.Time;
            this.m_startAtDailyDateTimePicker.ShowUpDown = true;
            // Only the time of day of this value is read later, so the initial run time is 01:00.
            this.m_startAtDailyDateTimePicker.Value = new System.DateTime(2008, 1, 1, 1, 0, 0);
            this.m_startAtDailyDateTimePicker.Font = m_dateTimePickerFont;

            this.m_detailsDailyLayout.Controls.Add(m_startAtDailyDateTimePicker, 1, 1);

            //
            // Row 0
            //
            // Run every
            //
            this.m_runEveryDailyLabel.Margin = new System.Windows.Forms.Padding(0, 5, 3, 0);
            this.m_runEveryDailyLabel.Text = s_resources.GetString("ScheduleRunEveryLabel");
            this.m_runEveryDailyLabel.AutoSize = true;
            this.m_runEveryDailyNumericUpDown.Minimum = 1;
            // Fixed here at 30 because this spinner serves Daily mode alone.
            this.m_runEveryDailyNumericUpDown.Maximum = c_maxDailyFrequency;
            this.m_runEveryDailyNumericUpDown.Size = new System.Drawing.Size(42, 30);
            this.m_runEveryDailyNumericUpDown.Margin = new System.Windows.Forms.Padding(4, 5, 0, 0);
            this.m_runEveryDailyNumericUpDown.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;

            // 
            // m_unitDailyLabel
            // 
            this.m_unitDailyLabel.Margin = new System.Windows.Forms.Padding(0, 5, 0, 0);
            this.m_unitDailyLabel.Text = s_resources.GetString("ScheduleDayLabel");

            // The run-every controls go in row 0 and the run-at time in row 1, although they are
            // created in the reverse order.
            this.m_detailsDailyLayout.Controls.Add(m_runEveryDailyLabel, 0, 0);
            this.m_detailsDailyLayout.Controls.Add(m_runEveryDailyNumericUpDown, 1, 0);
            this.m_detailsDailyLayout.Controls.Add(m_unitDailyLabel, 2, 0);
        }

        /// <summary>
        /// Helper function to set the schedule
        /// </summary>
        private void SetMinuteSchedule()
        {
            m_pendingSchedule.m_period = "Minutes";

            // The bound is set before ShowScheduleData, whose clamp reads it. A NumericUpDown
            // throws when given a Value above its Maximum, so a stored 2000 is shown as 1440.
            m_runEveryNumericUpDown.Maximum = c_maxMinuteFrequency;
            ShowScheduleHeader(true);
            ShowScheduleDetails(true);
            ShowScheduleData("Minutes");
        }

        /// <summary>
        /// Helper function to set the schedule
        /// </summary>
        private void SetHourSchedule()
        {
            m_pendingSchedule.m_period = "Hourly";

            // For example, a pending frequency of 300 is shown as 168 after switching to Hourly.
            m_runEveryNumericUpDown.Maximum = c_maxHourFrequency;
            ShowScheduleHeader(true);
            ShowScheduleDetails(true);
            ShowScheduleData("Hourly");            
        }

        /// <summary>
        /// Enables the date header, swaps in the daily panel, then loads the daily values into it.
        /// </summary>
        private void SetDailySchedule()
        {
            m_pendingSchedule.m_period = "Daily";
            ShowScheduleHeader(true);
            ShowScheduleDetailsForDaily();
            ShowScheduleDataDaily();            
        }

        /// <summary>
        /// Helper function to turn off the schedule
        /// </summary>
        private void SetNoneSchedule()
        {
            // Values are still loaded into the now-hidden controls, so switching back to another
            // mode starts from the pending schedule.
            m_pendingSchedule.m_period =  "None";
            
            ShowScheduleHeader(false);
            ShowScheduleData("None");
            ShowScheduleDetails(false);
        }
       
        /// <summary>
        /// Controls whether the header elements state
        /// </summary>
        /// <param name="on">Enables when true; disables when false</param>
        void ShowScheduleHeader(bool on)
        {
            // Only the enabled state changes; the header stays visible in every mode.
            m_startLabel.Enabled = on;
            m_startOnDateTimePicker.Enabled = on;
            m_stopLabel.Enabled = on;
            m_stopOnDateTimePicker.Enabled = on;
        }

        /// <summary>
        /// Controls whether the detail elements state
        /// </summary>
        /// <param name="state">Shows when true; hides when false</param>
        void ShowScheduleDetails(bool state)
        {
            // Always restores the regular detail panel in place of the daily one. The flag toggles
            // only its children's visibility, so in None mode an empty bordered panel remains.
            if (m_panel.Controls.Contains(this.m_detailsDailyLayout))
            {
                this.m_panel.Controls.Remove(this.m_detailsDailyLayout);
            }
            if (!m_panel.Controls.Contains(this.m_detailsLayout))
            {
                this.m_panel.Controls.Add(this.m_detailsLayout, 1, 1);
            }

            m_duringTheDayLabel.Visible         = state;
            m_startAtLabel.Visible              = state;
            m_startAtDateTimePicker.Visible     = state;
            m_stopAtLabel.Visible               = state;
            m_stopAtDateTimePicker.Visible      = state;
            m_runEveryLabel.Visible             = state;
            m_runEveryNumericUpDown.Visible     = state;
            m_unitLabel.Visible                 = state;
        }

        /// <summary>
        /// Replaces the detail panel with the daily detail panel
        /// </summary>
        void ShowScheduleDetailsForDaily()
        {
            // The reverse swap; the daily panel's children are never hidden, so nothing here
            // changes their visibility.
            if (m_panel.Controls.Contains(this.m_detailsLayout))
            {
                this.m_panel.Controls.Remove(this.m_detailsLayout);
            }
            if (!m_panel.Controls.Contains(this.m_detailsDailyLayout))
            {
                this.m_panel.Controls.Add(this.m_detailsDailyLayout, 1, 1);
            }
        }

        /// <summary>
        /// DateTime.MinValue means no date. A DateTimePicker cannot hold a value that early, so the
        /// picker shows today unchecked instead.
        /// </summary>
        void ShowScheduleHeaderData(DateTime today)
        {
            if (m_pendingSchedule.m_startOn != DateTime.MinValue)
            {
                m_startOnDateTimePicker.Value = m_pendingSchedule.m_startOn;
                m_startOnDateTimePicker.Checked = true;
            }
            else
            {
                m_startOnDateTimePicker.Value = today;
                m_startOnDateTimePicker.Checked = false;
            }

            if (m_pendingSchedule.m_stopOn != DateTime.MinValue)
            {
                m_stopOnDateTimePicker.Value = m_pendingSchedule.m_stopOn;
                m_stopOnDateTimePicker.Checked = true;
            }
            else
            {
                m_stopOnDateTimePicker.Value = today;
                m_stopOnDateTimePicker.Checked = false;
            }
        }

        void ShowScheduleData(string period)
        {
            // Both values are read once, so all pickers filled in this call see the same day and
            // moment.
            DateTime today = System.DateTime.Today;
            DateTime now = DateTime.Now;

            ShowScheduleHeaderData(today);

            // Set the time fields
            if (m_pendingSchedule.m_startAt != TimeSpan.MinValue)
            {
                // The picker holds today plus the stored time span; GetScheduleData reads back
                // only its TimeOfDay.
                m_startAtDateTimePicker.Value   = today + m_pendingSchedule.m_startAt;
                m_startAtDateTimePicker.Checked = true;
            }
            else
            {
                // Only these unset branches detach SetApplyButton while changing the value; the
                // set branches leave it attached, so those assignments re-evaluate Apply.
                m_startAtDateTimePicker.ValueChanged -= new System.EventHandler(SetApplyButton);
                m_startAtDateTimePicker.Value    = now;
                m_startAtDateTimePicker.Checked  = false;
                m_startAtDateTimePicker.ValueChanged += new System.EventHandler(SetApplyButton);
            }

            if (m_pendingSchedule.m_stopAt != TimeSpan.MinValue)
            {
                m_stopAtDateTimePicker.Value = today + m_pendingSchedule.m_stopAt;
                m_stopAtDateTimePicker.Checked = true;
            }
            else
            {
                m_stopAtDateTimePicker.ValueChanged -= new System.EventHandler(SetApplyButton);
                m_stopAtDateTimePicker.Value = now;
                m_stopAtDateTimePicker.Checked = false;
                m_stopAtDateTimePicker.ValueChanged += new System.EventHandler(SetApplyButton);
            }

            // Keeps the value inside the spinner's range: 0 becomes 1, the spinner's minimum, and
            // values above Maximum are clamped, so 200 in Hourly mode becomes 168.
            Int64 everyFrequency = m_pendingSchedule.m_frequency;
            everyFrequency = (everyFrequency == 0) ? 1 : everyFrequency;
            everyFrequency =
              (everyFrequency > m_runEveryNumericUpDown.Maximum) ? (Int64)m_runEveryNumericUpDown.Maximum : everyFrequency;

            m_runEveryNumericUpDown.Value = everyFrequency;

            // Only Minutes and Hourly set the unit text; None leaves the previous text in the
            // hidden label.
            if (period  == "Minutes")
            {
                m_unitLabel.Text = s_resources.GetString("ScheduleMinuteLabel");
            }
            else
            {
                if (period  == "Hourly")
                {
                     m_unitLabel.Text = s_resources.GetString("ScheduleHourLabel");
                }
            }
        }

        void ShowScheduleDataDaily()
        {
            DateTime today = System.DateTime.Today;

            ShowScheduleHeaderData(today);

            // An unset start time shows the current time, so a new daily schedule defaults to
            // running at the time the mode was chosen.
            if (m_pendingSchedule.m_startAt != TimeSpan.MinValue)
            {
                m_startAtDailyDateTimePicker.Value = today + m_pendingSchedule.m_startAt;
            }
            else
            {
                m_startAtDailyDateTimePicker.Value = System.DateTime.Now;
            }

            // Daily frequency is used as every n-day
            //
            if (m_pendingSchedule.m_period == "Daily")
            {
                // Clamped to the daily spinner's range of 1 to 30, so a stored 45 shows as 30 and
                // a stored 0 as 1.
                Int64 everyFrequency = m_pendingSchedule.m_frequency;
                everyFrequency = (everyFrequency == 0) ? 1 : everyFrequency;
                everyFrequency =
                  (everyFrequency > this.m_runEveryDailyNumericUpDown.Maximum) ? (Int64)m_runEveryDailyNumericUpDown.Maximum : everyFrequency;
                m_runEveryDailyNumericUpDown.Value = everyFrequency;

                if (m_pendingSchedule.m_frequency > m_runEveryDailyNumericUpDown.Maximum)
                {
                    m_runEveryDailyNumericUpDown.Value = m_runEveryDailyNumericUpDown.Maximum;
                }                
            }
            else
            {
                m_runEveryDailyNumericUpDown.Value = 1;
            }

            m_unitDailyLabel.Text = s_resources.GetString("ScheduleDayLabel");
        }

        /// <summary>
        /// Gets the information from the form and updates 
        /// the schedule
        /// </summary>
        /// <param name="volumeSchedule">reference to schedule to save in</param>
        private bool GetScheduleData(
            ref TimeInformation.VolumeSchedule volumeSchedule)
        {

            // Volume information supplies the drive letter and volume name used in the built
            // schedule; without it the error is published and logged to file only.
            TimeInformation.VolumeInformation volumeInformation;
            if (!m_ivolume.GetVolumeInformation(out volumeInformation))
            {
                m_messagePublisher.Publish(s_resources.GetString("OperationCannotComplete"), true);
                m_tracer.Log(string.Format(s_resources.GetString("LogNoVolume"), "m_volumes", "GetScheduleData"), Tracer.TraceType.FileOnly);
                return false;
            }

            // When called as GetScheduleData(ref m_pendingSchedule), the parameter aliases the
            // field, so every write below also changes m_pendingSchedule. The branches read only
            // m_period, which this line leaves unchanged.
            volumeSchedule.m_period = m_pendingSchedule.m_period;

            if (m_pendingSchedule.m_period == "None")
            {
                // Defaults for None; m_volumeName is not touched, so it keeps whatever the passed
                // schedule held.
                ResetVolumeSchedule(ref volumeSchedule);
                // Fall through to return true
            }
            else if (m_pendingSchedule.m_period == "Minutes" ||
                m_pendingSchedule.m_period == "Hourly")
            {
                // Fails when both dates are set and the start date is after the stop date; that
                // error is already published.
                if(!GetScheduleHeaderData(ref volumeSchedule))
                {
                    return false;
                }

                volumeSchedule.m_volumeName = volumeInformation.m_name;

                if (m_pendingSchedule.m_period == "Minutes")
                {
                    volumeSchedule.m_period = "Minutes";
                    volumeSchedule.m_frequency = (Int64)m_runEveryNumericUpDown.Value;
                    // The name embeds the drive letter and frequency, so a frequency change also
                    // changes the name, and both take part in CompareVolumeSchedules.
                    volumeSchedule.m_scheduleName = string.Format(
                        s_resources.GetString("ScheduleNameMinute"),
                        volumeInformation.m_driveLetter,
                        volumeSchedule.m_frequency.ToString()); 
                }
                else if (m_pendingSchedule.m_period == "Hourly")
                {
                    volumeSchedule.m_frequency = (Int64)m_runEveryNumericUpDown.Value;
                    volumeSchedule.m_scheduleName = string.Format(
                        s_resources.GetString("ScheduleNameHour"),
                        volumeInformation.m_driveLetter,
                        volumeSchedule.m_frequency.ToString());
                }

                // An unchecked picker maps to TimeSpan.MinValue, the same no-time marker that
                // ResetVolumeSchedule and ShowScheduleData use.
                if (this.m_startAtDateTimePicker.Checked)
                {
                    volumeSchedule.m_startAt = this.m_startAtDateTimePicker.Value.TimeOfDay;
                }
                else
                {
                    volumeSchedule.m_startAt = TimeSpan.MinValue;
                }

                if (this.m_stopAtDateTimePicker.Checked)
                {
                    volumeSchedule.m_stopAt = this.m_stopAtDateTimePicker.Value.TimeOfDay;
                }
                else
                {
                    volumeSchedule.m_stopAt = TimeSpan.MinValue;
                }
            }
            else if (m_pendingSchedule.m_period == "Daily")
            {
                if (!this.GetScheduleHeaderData(ref volumeSchedule))
                {
                    return false;
                }

                volumeSchedule.m_volumeName = volumeInformation.m_name;

                // This is an n-day schedule that allows large frequency
                //
                volumeSchedule.m_frequency = (long)m_runEveryDailyNumericUpDown.Value;
                // The name also embeds the run time, for example 01:00:00, so changing only the
                // time gives a different name.
                volumeSchedule.m_scheduleName = string.Format(s_resources.GetString("ScheduleNameDay"),
                    volumeInformation.m_driveLetter,
                    volumeSchedule.m_frequency.ToString(),
                    m_startAtDailyDateTimePicker.Value.TimeOfDay.ToString());

                // Set default time for start
                //
                volumeSchedule.m_startAt = this.m_startAtDailyDateTimePicker.Value.TimeOfDay;
            }
            
            // None, and any period string not handled above, falls through and counts as success;
            // an unhandled period gets only m_period copied.
            return true;
        }

        private bool GetScheduleHeaderData(ref TimeInformation.VolumeSchedule volumeSchedule)
        {
            // Full picker values are compared, and only when both dates are checked; a start date
            // with no stop date is never rejected.
            if (this.m_stopOnDateTimePicker.Checked && this.m_startOnDateTimePicker.Checked
                && (this.m_startOnDateTimePicker.Value > this.m_stopOnDateTimePicker.Value))
            {
                m_messagePublisher.Publish(s_resources.GetString("ScheduleErrorStartDate"), true);
                return false;
            }

            // Only the date part is stored; the time of day in the pickers is dropped.
            if (this.m_startOnDateTimePicker.Checked)
            {
                volumeSchedule.m_startOn = this.m_startOnDateTimePicker.Value.Date;
            }
            else if (this.m_stopOnDateTimePicker.Checked)
            {
                // A stop date alone makes the schedule start today; for example, start unchecked
                // and stop checked gives today to the stop date.
                volumeSchedule.m_startOn = DateTime.Today;
            }
            else
            {
                // MinValue is the no-date marker that ShowScheduleHeaderData recognizes when
                // loading.
                volumeSchedule.m_startOn = DateTime.MinValue;
            }

            if (this.m_stopOnDateTimePicker.Checked)
            {
                volumeSchedule.m_stopOn = this.m_stopOnDateTimePicker.Value.Date;
            }
            else
            {
                volumeSchedule.m_stopOn = DateTime.MinValue;
            }

            return true;
        }

        /// <summary>
        /// Compares the values between two VolumeSchedules validating
        /// the source against the target
        /// </summary>
        /// <param name="source">The schedule to evaluate against the target</param>
        /// <param name="target">The values to check the source agains</param>
        /// <returns>True when the source value exactly matches those of the target</returns>
        static private bool CompareVolumeSchedules(
            ref TimeInformation.VolumeSchedule source,
            ref TimeInformation.VolumeSchedule target)
        {
            // Field-by-field equality: strings compare by value, dates by their date part only.
            // Returns false at the first difference.
            if (source.m_frequency != target.m_frequency)
            {
                return false;
            }

            if (source.m_period != target.m_period)
            {
                return false;
            }

            if (source.m_scheduleName != target.m_scheduleName)
            {
                return false;
            }

            if (source.m_startAt != target.m_startAt)
            {
                return false;
            }

            // Only dates are compared, so two start dates on the same day with different times
            // count as equal.
            if (source.m_startOn.Date != target.m_startOn.Date)
            {
                return false;
            }

            // Stop times are ignored for Daily. The daily branch of GetScheduleData never writes
            // m_stopAt, and the periods are already known to be equal at this point.
            if (target.m_period != "Daily"  && source.m_stopAt != target.m_stopAt)
            {
                return false;
            }

            if (source.m_stopOn.Date != target.m_stopOn.Date)
            {
                return false;
            }

            // The volume name is compared as well, so the same settings on another volume count as
            // different.
            if (source.m_volumeName != target.m_volumeName)
            {
                return false;
            }

            // Equal
            //
            return true;
        }

        /// <summary>
        /// Resets the internal representation of this
        /// volume's schedule
        /// </summary>
        public static void ResetVolumeSchedule(
            ref TimeInformation.VolumeSchedule volumeSchedule)
        {
            // Defaults used for None and for nameless schedules. A frequency of 1 matches the
            // spinners' minimum, the MinValue markers mean no time and no date, and m_volumeName
            // is left unchanged.
            volumeSchedule.m_period = "None";
            volumeSchedule.m_frequency = 1;
            volumeSchedule.m_scheduleName = "";
            volumeSchedule.m_startAt = TimeSpan.MinValue;
            volumeSchedule.m_stopAt = TimeSpan.MinValue;
            volumeSchedule.m_startOn = DateTime.MinValue;
            volumeSchedule.m_stopOn = DateTime.MinValue;
        }
        #endregion Private Functions
    }
}
