/*
 * Keeps per-volume data fetched from a TimeGateway: volume details, shadow copies, schedules,
 * versioning rule sets and per-drive error messages, plus a cursor that selects one volume.
 * Request methods put AsyncOperation objects on a shared queue and signal an auto-reset event. A
 * single worker thread, started by Initialize, drains the queue and runs each operation's Execute.
 * The public *Gateway methods take one of these operation types, call the gateway under the
 * instance lock, usually refetch everything through GetDataFromGateway, publish status to the view
 * and invoke the operation's callback. Readers copy state under the same lock, and Stop ends the
 * worker.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Collections;
using System.Xml;
using System.Xml.Serialization;
using System.Security.Principal;
using Versioning;
using ZenbeRix;
using TimeInformation;
using System.IO;
using System.ComponentModel;
using System.Resources;


namespace TimeTraveler
{
    /// <summary>
    /// Shared state is guarded by lock(this), which is a reentrant Monitor, so setters and
    /// refreshes can nest inside the *Gateway methods that already hold it.
    /// </summary>
    class ConfigurationModel : IVolume
    {
        /// <summary>
        /// The selected drive letter, where an empty string means none; it can disagree with
        /// m_currentVolume when the letter matches no volume.
        /// </summary>
        private string m_driveLetter = "";

        /// <summary>
        /// The worker thread is only created here and is started later by Initialize. The static
        /// counter suffix gives each instance its own thread, mutex and event names, so two models
        /// in one process don't open the same named kernel objects.
        /// </summary>
        public ConfigurationModel(string driveLetter, IConfigurationView view, ITimeTraveler historyObserver, TraceForm traceForm)
        {
            m_driveLetter = driveLetter;
            m_view = view;
            m_historyObserver = historyObserver;
            // Keyed first by component ("ShadowCopies" or "Schedule" in GetDataFromGateway), then
            // by drive letter.
            m_errorMessages = new Dictionary<string, Dictionary<string, string>>();
            m_thread = new Thread(new ThreadStart(Run));
            m_thread.Name = "ConfigurationModel_" + s_instanceCounter;
            m_mutex = new Mutex(false, "ConfigurationModelMutex_" + s_instanceCounter);
            m_queue = new Queue();
            // With auto-reset, several posts made before the worker waits collapse into one
            // wake-up, which is why Run drains the whole queue each time it wakes.
            m_event = new EventWaitHandle(false, EventResetMode.AutoReset, "ConfigurationModelEvent_" + s_instanceCounter);
            s_instanceCounter++;
            m_traceForm = traceForm;
            m_tracer = new Tracer(s_resources.GetString("ProductName"), traceForm);
        }

        /// <summary>
        /// Returns null when no error is recorded for that component and drive; the map is rebuilt
        /// on every successful refresh.
        /// </summary>
        public string GetErrorMessage(string component, string driveLetter)
        {
            string errorMessage = null;
            if (m_errorMessages != null && m_errorMessages.ContainsKey(component) && m_errorMessages[component].ContainsKey(driveLetter))
            {
                errorMessage = m_errorMessages[component][driveLetter];
            }
            return errorMessage;
        }

        // Implement the IVolume interface
        public string DriveLetter
        {
            get
            {
                return m_driveLetter;
            }
            // Resets the cursor to 0, then looks for a volume whose letter matches exactly. For
            // example, with volumes C: and D:, setting "D:" selects index 1, while setting "E:"
            // leaves the cursor at 0 but still stores "E:".
            set
            {
                lock (this)
                {
                    m_driveLetter = value;
                    m_currentVolume = 0;
                    if (value != null && value.Length > 0)
                    {
                        for (uint i = 0; i < m_volumes.Length; ++i)
                        {
                            if (m_volumes[i].m_driveLetter == value)
                            {
                                m_currentVolume = i;
                                m_driveLetter = value;
                                break;
                            }
                        }
                    }
                }
            } // DriveLetter
        } // DriveLetter
        public string GetDriveLetter()
        {
            return DriveLetter;
        }

        public bool Valid
        {
            get { return m_valid; }
            set { m_valid = value; }
        }

        public RuleSets RuleSets
        {
            get { return m_ruleSets; }
            set { m_ruleSets = value; }
        }

        /// <summary>
        /// On false, the out value is a freshly constructed VolumeInformation and not one of the
        /// model's entries.
        /// </summary>
        public bool GetVolumeInformation(out VolumeInformation volume)
        {
            volume = new VolumeInformation();
            lock (this)
            {
                if (m_volumes != null && m_currentVolume < m_volumes.Length)
                {
                    volume = m_volumes[m_currentVolume];
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Array.Clone is a shallow copy, so callers get their own array but cannot reorder or
        /// replace entries in the model's array.
        /// </summary>
        public void GetVolumeInformation(out VolumeInformation[] volumes, out uint currentVolume)
        {
            lock (this)
            {
                volumes = (VolumeInformation[])m_volumes.Clone();
                currentVolume = m_currentVolume;
            }
        }
        /// <summary>
        /// m_shadowCopies is jagged, with one inner array per volume; an inner entry may be null,
        /// and then this returns false.
        /// </summary>
        public bool GetShadowCopies(out SnapshotInformation[] shadowCopies)
        {
            shadowCopies = null;
            lock (this)
            {
                if (m_shadowCopies != null &&
                    m_currentVolume < m_shadowCopies.Length &&
                    m_shadowCopies[m_currentVolume] != null)
                {
                    shadowCopies = (SnapshotInformation[])m_shadowCopies[m_currentVolume].Clone();
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Slots for volumes whose gateway lookup found no matching schedule hold a default
        /// VolumeSchedule.
        /// </summary>
        public bool GetVolumeSchedule(out VolumeSchedule schedule)
        {
            schedule = new VolumeSchedule();
            lock (this)
            {
                if (m_schedules != null && m_currentVolume < m_schedules.Length)
                {
                    schedule = m_schedules[m_currentVolume];
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Stops at index 0; the view is redrawn only when the cursor actually moved, and it is
        /// redrawn while the lock is held.
        /// </summary>
        public void Previous()
        {
            lock (this)
            {
                if (m_volumes != null)
                {
                    if (m_currentVolume != 0)
                    {
                        m_currentVolume--;
                        // Falls back to an empty letter if the new index lies outside the array.
                        m_driveLetter = m_volumes != null && m_currentVolume < m_volumes.Length ? m_volumes[m_currentVolume].m_driveLetter : "";
                        m_view.UpdateView();
                    }
                }
            }
        }
        /// <summary>
        /// Stops at the last index, mirroring Previous.
        /// </summary>
        public void Next()
        {
            lock (this)
            {
                if (m_volumes != null)
                {
                    if (m_currentVolume != m_volumes.Length - 1)
                    {
                        m_currentVolume++;
                        m_driveLetter = m_volumes != null && m_currentVolume < m_volumes.Length ? m_volumes[m_currentVolume].m_driveLetter : "";
                        m_view.UpdateView();
                    }
                }
            }
        }
        /// <summary>
        /// The worker is started at most once; the refresh is only queued, so fresh data arrives
        /// later through the view's UpdateView.
        /// </summary>
        public void Initialize()
        {
            if (!m_started)
            {
                Start();
            }

            Refresh();
        }
        public void Refresh()
        {
            GetData();
        }
        /// <summary>
        /// Each of these request methods returns right after queuing; the work runs later on the
        /// worker thread, in posting order.
        /// </summary>
        public void SetMaxDiffArea(SetMaxDiffAreaAsyncOperation op)
        {
            PostOperation(op);
        }
        public void CreateShadowCopy(CreateShadowCopyAsyncOperation op)
        {
            PostOperation(op);
        }
        public void CreateRestorePoint(CreateRestorePointAsyncOperation op)
        {
            PostOperation(op);
        }
        public void DeleteShadowCopy(DeleteShadowCopyAsyncOperation op)
        {
            PostOperation(op);
        }
        public void AddSchedule(AddScheduleAsyncOperation op)
        {
            PostOperation(op);
        }
        public void RemoveSchedule(DeleteScheduleAsyncOperation op)
        {
            PostOperation(op);
        }
        public void SetVersioning(SetVersioningAsyncOperation op)
        {
            PostOperation(op);
        }

        // Used for asynchronous calls to volume information providers
        private class GetDataAsyncOperation : AsyncOperation
        {
            public GetDataAsyncOperation(IVolume iVolume)
            {
                m_iVolume = iVolume;
            }
            public override void Execute()
            {
                m_iVolume.GetDataFromGateway();
            }
            private IVolume m_iVolume;
        } // GetDataAsyncOperation

        // Used by the IVolume implementation
        private void Start()
        {
            m_thread.Start();
            m_started = true;
        }

        private void GetData()
        {
            GetDataAsyncOperation op = new GetDataAsyncOperation(this);
            PostOperation(op);
        }

        /// <summary>
        /// Enqueue and Set happen under the lock that Run also takes while draining, so an
        /// operation is never half-visible to the worker.
        /// </summary>
        private void PostOperation(AsyncOperation op)
        {
            lock (this)
            {
                m_queue.Enqueue(op);
                m_event.Set();
            }
        }
        /// <summary>
        /// The shutdown flag is checked after every wake and before any work, so operations still
        /// queued when Stop is called are not run.
        /// </summary>
        private void Run()
        {
            Queue currentQueue = new Queue();
            while (m_event.WaitOne())
            {
                if (m_shutdown)
                {
                    break;
                }
                else
                {
                    try
                    {
                        // Swap the current queue with the model's; this is required to allow
                        // model operations while processing operations
                        lock (this)
                        {
                            // Operations are moved to a local queue under the lock and executed
                            // outside it, so Execute, and other threads, can call PostOperation
                            // without blocking.
                            while (m_queue.Count > 0)
                            {
                                Object operation = m_queue.Dequeue();
                                currentQueue.Enqueue(operation);
                            }
                        }

                        // Process all operations
                        while (currentQueue.Count > 0)
                        {
                            // currentQueue survives across wake-ups, so operations left behind by
                            // an exception run at the next wake, ahead of newly drained ones.
                            Object operation = currentQueue.Dequeue();
                            ((AsyncOperation)operation).Execute();
                        }
                    }
                    catch (Exception e)
                    {
                        // Every exception, whatever the operation, is reported with this text,
                        // then logged to the tracer and to the Windows event log with the product
                        // name as the source.
                        m_view.Publish("Failed to get volume information: " + e.Message, true);
                        m_tracer.Log(String.Format(s_resources.GetString("LogException"), e.Message),
                                     e.StackTrace, Tracer.TraceType.Error);
                        System.Diagnostics.EventLog.WriteEntry(
                            s_resources.GetString("ProductName"),
                            e.ToString(),
                            System.Diagnostics.EventLogEntryType.Error);
                    }
                }
            }
        }
        /// <summary>
        /// Setting the flag before signalling makes the woken worker leave its loop; Join waits for
        /// Run to return, so the thread must already have been started.
        /// </summary>
        public void Stop()
        {
            m_shutdown = true;
            m_event.Set();
            m_thread.Join();
        }

        // Methods that fetch data from the TimeGateway - these are the IVolume method implementations
        public void GetDataFromGateway()
        {
            VolumeInformation[] volumes = new VolumeInformation[0];
            SnapshotInformation[][] shadowCopies = null;
            VolumeSchedule[] schedules = null;
            // Stays 0; it is stored as the cursor and then corrected through the DriveLetter
            // setter.
            uint currentVolume = 0;
            if (m_timeGateway == null)
            {
                m_timeGateway = new TimeGateway();
            }
            bool administrator = false;
            if (!m_timeGateway.PopulateVolumes(ref volumes, m_view, out administrator))
            {
                return;
            }

            // Cleared only after volumes were fetched successfully, so a failed fetch keeps the
            // earlier errors visible.
            m_errorMessages.Clear();
            string errorMessage;

            // Because currentVolume is 0, this guard means there is at least one volume.
            if (volumes != null && currentVolume < volumes.Length)
            {
                shadowCopies = new SnapshotInformation[volumes.Length][];
                for (uint i = 0; i < volumes.Length; ++i)
                {
                    // A failure on one volume is recorded under "ShadowCopies" for its drive
                    // letter and the loop goes on; shadowCopies[i] keeps whatever the gateway set.
                    if (!m_timeGateway.GetSnapshotInformation(ref volumes[i], out shadowCopies[i], out errorMessage))
                    {
                        System.Diagnostics.Trace.TraceError("GetSnaphostInformation failed for " + volumes[i].m_driveLetter + ": " + errorMessage);
                        if (!m_errorMessages.ContainsKey("ShadowCopies"))
                        {
                            m_errorMessages["ShadowCopies"] = new Dictionary<string, string>();
                        }
                        m_errorMessages["ShadowCopies"][volumes[i].m_driveLetter] = errorMessage;
                    }
                }
            }
            if (volumes != null && currentVolume < volumes.Length)
            {
                schedules = new VolumeSchedule[volumes.Length];
                VolumeSchedule schedule;
                bool matched = false;
                for (uint i = 0; i < volumes.Length; ++i)
                {
                    matched = false;
                    // A failure and a match are handled separately: an error is recorded for the
                    // drive, and the schedule is stored only when matched is true.
                    if (!m_timeGateway.GetVolumeSchedule(volumes[i].m_name, out schedule, out matched, out errorMessage))
                    {
                        if (!m_errorMessages.ContainsKey("Schedule"))
                        {
                            m_errorMessages["Schedule"] = new Dictionary<string, string>();
                        }
                        m_errorMessages["Schedule"][volumes[i].m_driveLetter] = errorMessage;
                    }
                    if (matched == true)
                    {
                        AssignSchedule(ref schedules, schedule, i);
                    }
                }

                // Get versioning info
                RuleSets ruleSets = new RuleSets();

                MemoryStream versioningStream;
                if ((m_timeGateway.GetVersioningInfo(out versioningStream, m_view)) && (versioningStream != null))
                {
                    // Rewinds so the XML reader starts from the first byte rather than wherever
                    // the gateway left the position.
                    versioningStream.Position = 0;
                    XmlReader reader = XmlReader.Create(versioningStream);
                    ruleSets.ReadXml(reader);
                }


                // And assign the fetched data
                lock (this)
                {
                    m_volumes = volumes;
                    m_shadowCopies = shadowCopies;
                    m_schedules = schedules;
                    m_currentVolume = currentVolume;
                    m_ruleSets = ruleSets;

                    // Reapplies the previous letter to the new array; for example, if D: was
                    // selected and now sits at index 2, the cursor moves from 0 to 2.
                    DriveLetter = m_driveLetter;
                    m_valid = true;
                }
                m_view.UpdateView();
            }
        }
        // Assign volume schedule. Special case for Seconds, which is really not supported at this point, but
        // that prevents the combo boxes from working
        private void AssignSchedule(ref VolumeSchedule[] schedules, VolumeSchedule schedule, uint index)
        {
            if (schedule.m_period == "Seconds")
            {
                schedule.m_period = "Minutes";
                schedule.m_frequency = schedule.m_frequency / 60;
            }
            schedules[index] = schedule;
        }

        /// <summary>
        /// Uses the current volume's name and diff-area name. The data is refreshed before the
        /// callback runs, so the callback sees the new size, and the callback runs while the lock
        /// is held.
        /// </summary>
        public void SetMaxDiffAreaGateway(SetMaxDiffAreaAsyncOperation op)
        {
            string errorMessage;
            lock (this)
            {
                if (m_timeGateway == null)
                {
                    m_timeGateway = new TimeGateway();
                }
                op.Result = m_timeGateway.SetMaxDiffArea(m_volumes[m_currentVolume].m_name, m_volumes[m_currentVolume].m_diffAreaName, op.NewSize, out errorMessage);
                GetDataFromGateway(); // refresh ShadowCopy size
                op.ErrorMessage = errorMessage;
                if (op.Callback != null)
                {
                    op.Callback(op);
                }
            }
        }

        /// <summary>
        /// When there is no current volume, this publishes an error and returns without setting
        /// Result or invoking the callback. Otherwise it creates a snapshot tagged as a user
        /// request and attributed to the current Windows account.
        /// </summary>
        public void CreateShadowCopyGateway(CreateShadowCopyAsyncOperation op)
        {
            string errorMessage = null;
            lock (this)
            {
                if (m_volumes == null || m_currentVolume >= m_volumes.Length)
                {
                    m_view.Publish(s_resources.GetString("OperationCannotComplete"), true);
                    m_tracer.Log(String.Format(s_resources.GetString("LogNoVolume"), "m_volumes", "CreateSnapshot"),
                                 Tracer.TraceType.Exception);
                    return;
                }
                if (m_timeGateway == null)
                {
                    m_timeGateway = new TimeGateway();
                }
                op.Result = m_timeGateway.CreateSnapshot(m_volumes[m_currentVolume].m_name, SnapshotInformation.TriggerType.UserRequest,
                                                          WindowsIdentity.GetCurrent().Name, ref errorMessage);
                op.ErrorMessage = errorMessage;
                if (op.Result)
                {
                    GetDataFromGateway();
                    // DriveLetter is read after the refresh has reselected the volume by letter.
                    string statusMessage = String.Format(s_resources.GetString("SnapshotCreated"), DriveLetter);
                    m_view.Publish(statusMessage, false);
                    // Observers get the volume name rather than the drive letter.
                    if (m_historyObserver != null) m_historyObserver.Notify(m_volumes[m_currentVolume].m_name);
                }
                else
                {
                    m_view.Publish(errorMessage, true);
                }
                if (op.Callback != null)
                {
                    op.Callback(op);
                }
            }
        }

        /// <summary>
        /// The restore point call takes no volume; only the observer notification uses the current
        /// volume.
        /// </summary>
        public void CreateRestorePointGateway(CreateRestorePointAsyncOperation op)
        {
            string errorMessage = null;
            lock (this)
            {
                if (m_timeGateway == null)
                {
                    m_timeGateway = new TimeGateway();
                }
                op.Result = m_timeGateway.CreateRestorePoint(op.Description, ref errorMessage);
                op.ErrorMessage = errorMessage;
                if (op.Result)
                {
                    GetDataFromGateway();
                    string statusMessage = String.Format(s_resources.GetString("RestorePointCreated"), new object[0]);
                    m_view.Publish(statusMessage, false);
                    if (m_historyObserver != null) m_historyObserver.Notify(m_volumes[m_currentVolume].m_name);
                }
                else
                {
                    m_view.Publish(errorMessage, true);
                }

                if (op.Callback != null)
                {
                    op.Callback(op);
                }
            }
        }

        /// <summary>
        /// Like CreateShadowCopyGateway, this returns without a callback when there is no current
        /// volume. The gateway reports how many snapshots it removed through the deleted count.
        /// </summary>
        public void DeleteShadowCopyGateway(DeleteShadowCopyAsyncOperation op)
        {
            UInt32 deleted;
            string errorMessage;
            lock (this)
            {
                if (m_volumes == null || m_currentVolume >= m_volumes.Length)
                {
                    m_view.Publish(s_resources.GetString("OperationCannotComplete"), true);
                    m_tracer.Log(String.Format(s_resources.GetString("LogNoVolume"), "m_volumes", "DeleteSnapshot"),
                                 Tracer.TraceType.Exception);
                    return;
                }
                deleted = 0;
                if (m_timeGateway == null)
                {
                    m_timeGateway = new TimeGateway();
                }
                errorMessage = "";
                op.Result = m_timeGateway.DeleteSnapshot(op.ShadowCopyId, ref deleted, ref errorMessage);
                op.ErrorMessage = errorMessage;
                if (op.Result)
                {
                    GetDataFromGateway();
                    string statusMessage;
                    // Picks the message by count; for example, deleted = 3 uses
                    // SnapshotDeletedMulti with "3" and the drive letter.
                    if (deleted == 1)
                    {
                        statusMessage = String.Format(s_resources.GetString("SnapshotDeletedOne"), DriveLetter);
                    }
                    else
                    {
                        statusMessage = String.Format(s_resources.GetString("SnapshotDeletedMulti"), deleted.ToString(), DriveLetter);
                    }
                    m_view.Publish(statusMessage, false);
                    if (m_historyObserver != null) m_historyObserver.Notify(m_volumes[m_currentVolume].m_name);
                }
                else
                {
                    m_view.Publish(errorMessage, true);
                }
                if (op.Callback != null)
                {
                    op.Callback(op);
                }
            }
        }

        /// <summary>
        /// A non-null NameToRemove means the existing schedule is removed first; if that removal
        /// fails, the method returns with no refresh and no callback. A period of "None" only
        /// removes.
        /// </summary>
        public void AddScheduleGateway(AddScheduleAsyncOperation op)
        {
            lock (this)
            {
                if (m_timeGateway == null)
                {
                    m_timeGateway = new TimeGateway();
                }
                if (op.NameToRemove != null)
                {
                    op.Result = m_timeGateway.RemoveVolumeSchedule(op.NameToRemove, m_view);
                    if (!op.Result)
                    {
                        return;
                    }
                }


                VolumeSchedule schedule = op.Schedule;
                if (schedule.m_period != "None")
                {
                    op.Result = m_timeGateway.AddVolumeSchedule(op.Name, ref schedule, m_view);
                    if (op.Result)
                    {
                        // m_schedules and m_volumes are built with the same length in
                        // GetDataFromGateway, so index i refers to the same volume in both. The
                        // slot is updated at once and then overwritten by the full refresh below.
                        for (uint i = 0; i < m_schedules.Length; ++i)
                        {
                            if (m_volumes[i].m_name == schedule.m_volumeName)
                            {
                                AssignSchedule(ref m_schedules, schedule, i);
                                break;
                            }
                        }
                    }
                }

                // The refresh runs even when adding the schedule failed.
                GetDataFromGateway();

                if (op.Callback != null)
                {
                    op.Callback(op);
                }
            }
        }
        /// <summary>
        /// Refreshes only on success, but invokes the callback either way so the caller can read
        /// Result.
        /// </summary>
        public void DeleteScheduleGateway(DeleteScheduleAsyncOperation op)
        {
            lock (this)
            {
                if (m_timeGateway == null)
                {
                    m_timeGateway = new TimeGateway();
                }
                op.Result = m_timeGateway.RemoveVolumeSchedule(op.Name, m_view);
                if (op.Result)
                {
                    GetDataFromGateway();
                }

                if (op.Callback != null)
                {
                    op.Callback(op);
                }
            }
        }

        /// <summary>
        /// A read-only query that writes straight into the operation's statistics field and does
        /// not refresh model data.
        /// </summary>
        public void GetSnapshotStatistics(GetSnapshotStatisticsAsyncOperation op)
        {
            lock (this)
            {
                if (m_timeGateway == null)
                {
                    m_timeGateway = new TimeGateway();
                }
                op.Result = m_timeGateway.GetSnapshotStatistics(op.Drive, op.SnapshotId, out op.m_statistics, m_view);
                if (op.Callback != null)
                {
                    op.Callback(op);
                }
            }
        }

        /// <summary>
        /// Replaces any rule set with the same drive, then sends the whole list. A match is removed
        /// and the new set appended, so [C:, D:] with a new C: set becomes [D:, C:new].
        /// </summary>
        public void SetVersioningGateway(SetVersioningAsyncOperation op)
        {
            lock (this)
            {
                if (m_timeGateway == null)
                {
                    m_timeGateway = new TimeGateway();
                }
                if (m_ruleSets == null)
                {
                    m_ruleSets = new RuleSets();
                }

                bool ruleExists = false;
                for (int i = 0; i < m_ruleSets.Count; i++)
                {
                    if (m_ruleSets[i].Drive == op.RuleSet.Drive)
                    {
                        m_ruleSets.RemoveAt(i);
                        m_ruleSets.Add(op.RuleSet);

                        ruleExists = true;
                    }
                }

                if (!ruleExists)
                {
                    m_ruleSets.Add(op.RuleSet);
                }

                // The complete list, not only the changed rule set, is serialized as RuleSets XML
                // for the gateway.
                MemoryStream stream = new MemoryStream();
                XmlSerializer serializer = new XmlSerializer(typeof(RuleSets));
                serializer.Serialize(stream, m_ruleSets);


                op.Result = m_timeGateway.SetVersioningInfo(stream, m_view);
                if (op.Result)
                {
                    GetDataFromGateway();
                }
                if (op.Callback != null)
                {
                    op.Callback(op);
                }
            }
        }

        /// <summary>
        /// Supplies the product name, the log formats and the status texts used throughout this
        /// class.
        /// </summary>
        private static ComponentResourceManager s_resources = new ComponentResourceManager(typeof(TimeTraveler));

        /// <summary>
        /// m_volumes, m_shadowCopies and m_schedules are parallel arrays indexed by volume, and all
        /// three are replaced together by GetDataFromGateway.
        /// </summary>
        private VolumeInformation[] m_volumes;
        private SnapshotInformation[][] m_shadowCopies;
        private VolumeSchedule[] m_schedules;
        private Dictionary<string, Dictionary<string, string> > m_errorMessages;
        private RuleSets m_ruleSets;

        /// <summary>
        /// Index into the volume arrays; it can point past the end when there are no volumes, which
        /// is why readers check bounds.
        /// </summary>
        private uint m_currentVolume;

        /// <summary>
        /// Set to true after each successful refresh.
        /// </summary>
        private bool m_valid;

        private Thread m_thread;
        private Mutex m_mutex;
        private EventWaitHandle m_event;
        private Queue m_queue;
        /// <summary>
        /// Written by Stop and read by the worker after each wake-up.
        /// </summary>
        private bool m_shutdown;
        private bool m_started;

        /// <summary>
        /// Created lazily by whichever gateway method runs first.
        /// </summary>
        private TimeGateway m_timeGateway;

        // Instance counter for unique naming
        private static uint s_instanceCounter = 0;

        // View associated with this model
        private IConfigurationView m_view;

        // To notify for config changes
        private ITimeTraveler m_historyObserver;

        // For logging
        private TraceForm m_traceForm;
        private Tracer m_tracer;
    }
}
