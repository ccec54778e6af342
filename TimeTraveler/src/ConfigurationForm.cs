using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using TimeInformation;

namespace TimeTraveler
{
    /// <summary>
    /// Modeless configuration window of a band. It owns a ConfigurationModel for the band's drive
    /// and shows it through one tab per ConfigurationPanel: storage, schedule, shadow copies and
    /// versioning step through the volumes; general and comparison do not.
    /// </summary>
    /// <remarks>
    /// The model calls the IConfigurationView members from its worker thread, sometimes while it
    /// holds lock(model). They only queue the work on the UI thread with BeginInvoke and never wait
    /// for it, so the worker can never block on this form.
    /// </remarks>
    public class ConfigurationForm : Form, IConfigurationView
    {
        private static ComponentResourceManager s_resources = new ComponentResourceManager(typeof(TimeTraveler));

        private delegate void PublishDelegate(string message, bool error);
        private delegate void BusyDelegate(bool busy);

        private ConfigurationModel m_model;
        private bool m_modelStarted;
        private Tracer m_tracer;

        private TabControl m_tabControl;
        private ConfigurationPanel m_storagePanel;
        private ConfigurationPanel m_schedulePanel;
        private ConfigurationPanel m_shadowCopiesPanel;
        private ConfigurationPanel m_versioningPanel;
        private ConfigurationPanel m_generalPanel;
        private ConfigurationPanel m_comparisonPanel;
        private StorageControl m_storageControl;
        private ScheduleControl m_scheduleControl;
        private ShadowCopiesControl m_shadowCopiesControl;
        private VersioningControl m_versioningControl;

        /// <summary>
        /// The model is created here but started only in Load, once the window handle exists that
        /// BeginInvoke needs; an update posted before that would be lost.
        /// </summary>
        public ConfigurationForm(string drive, ITimeTraveler timeTraveler, ref TraceForm traceForm)
        {
            m_tracer = new Tracer(s_resources.GetString("ProductName"), traceForm);
            m_model = new ConfigurationModel(drive, this, timeTraveler, traceForm);

            InitializeComponent(timeTraveler, traceForm);

            Load += new EventHandler(ConfigurationFormLoad);
            FormClosed += new FormClosedEventHandler(ConfigurationFormClosed);
        }

        #region IConfigurationView (called from the model's worker thread)

        public void UpdateView()
        {
            PostToView(new MethodInvoker(UpdateControls));
        }

        public void Publish(string message, bool error)
        {
            PostToView(new PublishDelegate(PublishOnView), message, error);
        }

        public void Busy(bool busy)
        {
            PostToView(new BusyDelegate(BusyOnView), busy);
        }

        /// <summary>
        /// Queues the call on the UI thread. Nothing may escape to the worker thread: its own error
        /// handler publishes again, and a throw from there would end the process.
        /// </summary>
        private void PostToView(Delegate method, params object[] arguments)
        {
            try
            {
                if (!IsDisposed && IsHandleCreated)
                {
                    BeginInvoke(method, arguments);
                }
            }
            catch (OutOfMemoryException)
            {
            }
            catch (Exception exception)
            {
                LogException(exception);
            }
        }

        #endregion

        #region UI thread

        /// <summary>
        /// Reads everything under one lock(model), so all pages show the same volume, then pushes it
        /// into the panels and controls outside the lock.
        /// </summary>
        private void UpdateControls()
        {
            try
            {
                ConfigurationModel model = m_model;
                // Valid is set once the first data has been fetched; before that the volume array
                // is null.
                if (model == null || IsDisposed || !model.Valid)
                {
                    return;
                }

                VolumeInformation[] volumes;
                uint currentVolume;
                VolumeInformation volume;
                bool volumeFound;
                SnapshotInformation[] shadowCopies;
                bool shadowCopiesFound;
                VolumeSchedule schedule;
                bool scheduleFound;
                Versioning.RuleSet ruleSet = null;
                string drive;
                string shadowCopiesError;
                string scheduleError;
                lock (model)
                {
                    model.GetVolumeInformation(out volumes, out currentVolume);
                    volumeFound = model.GetVolumeInformation(out volume);
                    shadowCopiesFound = model.GetShadowCopies(out shadowCopies);
                    scheduleFound = model.GetVolumeSchedule(out schedule);
                    drive = model.GetDriveLetter();
                    shadowCopiesError = model.GetErrorMessage("ShadowCopies", drive);
                    scheduleError = model.GetErrorMessage("Schedule", drive);
                    if (model.RuleSets != null)
                    {
                        foreach (Versioning.RuleSet candidate in model.RuleSets)
                        {
                            if (candidate.Drive == drive)
                            {
                                ruleSet = candidate;
                                break;
                            }
                        }
                    }
                }

                // The panel update clears the status line, so the per-page errors are published
                // after it.
                m_storagePanel.Update(volumes, currentVolume);
                m_schedulePanel.Update(volumes, currentVolume);
                m_shadowCopiesPanel.Update(volumes, currentVolume);
                m_versioningPanel.Update(volumes, currentVolume);

                if (volumeFound)
                {
                    m_storageControl.Update(volume);
                }
                // A failed snapshot query leaves no list: the control is cleared and the reason
                // shown.
                m_shadowCopiesControl.Update(shadowCopies);
                if (!shadowCopiesFound)
                {
                    PublishError(m_shadowCopiesPanel, shadowCopiesError);
                }
                if (scheduleFound)
                {
                    m_scheduleControl.Update(schedule);
                }
                PublishError(m_schedulePanel, scheduleError);
                // A drive without a rule set clears the versioning page.
                m_versioningControl.Update(ruleSet);
            }
            catch (OutOfMemoryException)
            {
            }
            catch (Exception exception)
            {
                LogException(exception);
            }
        }

        private static void PublishError(MessagePublisher publisher, string message)
        {
            if (message != null)
            {
                publisher.Publish(message, true);
            }
        }

        /// <summary>
        /// Model messages go to the status line of the page in front, which is the page whose
        /// action caused them.
        /// </summary>
        private void PublishOnView(string message, bool error)
        {
            try
            {
                TabPage page = m_tabControl.SelectedTab;
                if (!IsDisposed && page != null && page.Controls.Count > 0)
                {
                    ((MessagePublisher)page.Controls[0]).Publish(message, error);
                }
            }
            catch (OutOfMemoryException)
            {
            }
            catch (Exception exception)
            {
                LogException(exception);
            }
        }

        private void BusyOnView(bool busy)
        {
            if (!IsDisposed)
            {
                Cursor = busy ? Cursors.WaitCursor : Cursors.Default;
            }
        }

        private void ConfigurationFormLoad(object sender, EventArgs arguments)
        {
            try
            {
                m_model.Initialize();
                m_modelStarted = true;
            }
            catch (OutOfMemoryException)
            {
            }
            catch (Exception exception)
            {
                LogException(exception);
            }
        }

        private void ConfigurationFormClosed(object sender, FormClosedEventArgs arguments)
        {
            StopModel();
        }

        /// <summary>
        /// Stops the worker while the handle still exists, so none of its BeginInvoke calls can
        /// fail. Stop waits for the batch in progress; the worker never waits for this thread, so
        /// the wait ends.
        /// </summary>
        private void StopModel()
        {
            ConfigurationModel model = m_model;
            m_model = null;
            if (model == null || !m_modelStarted)
            {
                return;
            }
            try
            {
                model.Stop();
            }
            catch (OutOfMemoryException)
            {
            }
            catch (Exception exception)
            {
                LogException(exception);
            }
        }

        /// <summary>
        /// Also stops the model when the form is disposed without being closed; the worker thread
        /// is not a background thread and would otherwise keep running.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                StopModel();
            }
            base.Dispose(disposing);
        }

        private void LogException(Exception exception)
        {
            try
            {
                m_tracer.Log(String.Format(s_resources.GetString("LogException"), exception.Message),
                             exception.StackTrace, Tracer.TraceType.Error);
            }
            catch (Exception)
            {
            }
        }

        #endregion

        #region Layout

        private void InitializeComponent(ITimeTraveler timeTraveler, TraceForm traceForm)
        {
            SuspendLayout();

            m_tabControl = new TabControl();
            m_tabControl.Dock = DockStyle.Fill;
            m_tabControl.Name = "m_tabControl";

            // Each control publishes to its own panel's status line.
            m_storagePanel = AddPage(true, "Storage");
            m_storageControl = new StorageControl(m_model, m_storagePanel, traceForm);
            m_storagePanel.AddControl(m_storageControl);

            m_schedulePanel = AddPage(true, "Schedule");
            m_scheduleControl = new ScheduleControl(m_model, m_schedulePanel, traceForm);
            m_schedulePanel.AddControl(m_scheduleControl);

            m_shadowCopiesPanel = AddPage(true, "Shadow Copies");
            m_shadowCopiesControl = new ShadowCopiesControl(m_model, m_shadowCopiesPanel, traceForm);
            m_shadowCopiesPanel.AddControl(m_shadowCopiesControl);

            m_versioningPanel = AddPage(true, "Versioning");
            m_versioningControl = new VersioningControl(m_model, m_versioningPanel);
            m_versioningPanel.AddControl(m_versioningControl);

            // AddControl nests the control as panel > table > sub-table > control, which makes the
            // panel the Parent.Parent.Parent that the activation button publishes to.
            m_generalPanel = AddPage(false, "General");
            m_generalPanel.AddControl(new GeneralConfigurationControl(traceForm, timeTraveler, m_generalPanel));

            m_comparisonPanel = AddPage(false, "Comparison");
            m_comparisonPanel.AddControl(new ComparisonControl(m_comparisonPanel));

            Controls.Add(m_tabControl);
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(720, 500);
            MinimumSize = new Size(720, 500);
            MaximizeBox = false;
            Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            Icon = (Icon)s_resources.GetObject("TimeTravelerWindowIcon");
            Name = "ConfigurationForm";
            Text = s_resources.GetString("ProductName") + " Configuration";

            ResumeLayout(false);
        }

        private ConfigurationPanel AddPage(bool perVolume, string title)
        {
            ConfigurationPanel panel = new ConfigurationPanel(m_model, perVolume, "Config1", title);
            panel.Dock = DockStyle.Fill;
            TabPage page = new TabPage(title);
            page.Controls.Add(panel);
            m_tabControl.TabPages.Add(page);
            return panel;
        }

        #endregion
    }
}
