using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Resources;
using System.Reflection;
using ZenbeRix;
using System.Threading;

namespace Versioning
{
    /// <summary>
    /// In this algorithm, snapshots are taken based on two conditions.
    /// 
    /// The first condition is when enough file changes have occurred - 
    /// this is the number of changes. The changes are counted in the algorithm 
    /// as the file monitor executes the call back. Then when a limit is reached 
    /// a snapshot is taken.
    /// 
    /// The second condition is an inactivity period. Since the OnChanged call back is
    /// only called when a file change occurs, a timer needs to be used to
    /// set a state variable or some other method needs to be used to check 
    /// during periods of inactivity. If the number of changes is greater than 0 
    /// and an inactivity threshold is passed then a snapshot is taken 
    /// with the symbol "inactivity".
    /// 
    /// This policy knows about significant events and also knows when a session will 
    ///  start and/or end. This information is conveyed through the path name
    /// trigger in the snapshot.
    /// 
    /// Note: this algorithm is instantiated during an Admin session
    /// And then every time a file changes on the drive this algorithm is 
    /// assigned to.
    /// This algorithm must be persisted. So serializing the object was considered
    /// but failed because of the notion of making objects "attachable" and 
    /// "detachable" from the Admin window. The 'Algorithm' object is dynamic in
    /// the sense that it can be assigned and re-assigned to different
    /// drives. The algorithm that has on object assigned to it and serialized
    /// is therefore no longer dynamic or shareable, it is static like the
    /// file monitor object is because it opens the serialized file for each
    /// call to save it. 
    /// The serialization approach of 'dynamic' objects did not work for this
    /// policy or for any other policy (user policy is persisted as 'user status').
    /// 
    /// Another option would be to create some kind of "settings" object that could be
    /// built by Admin, assigned to a drive and then persisted. The object would then
    /// be readable by TimeInformationService. This approach has not been taken... 
    /// may not matter because having the parameters in the cofig file is 
    /// nice. They can be edited offline if one needs to do that rather than
    /// through the admin GUI. Perhaps an administrator could call plink and set
    /// them remotely?
    /// 
    /// See the Timer object explanation.
    /// </summary>
    public class SignificantVersionsAlgorithm : Algorithm
    {
        /// <summary>
        /// The name of the inactivity period parameter.
        /// </summary>
        public static string InactivityPeriodParameterName
        {
            get { return "InactivityPeriod"; }
        }

        /// <summary>
        /// The name of the checkpoint number of changes parameter.
        /// </summary>
        public static string CheckpointNumberOfChangesParameterName
        {
            get { return "CheckpointNumberOfChanges"; }
        }

        /// <summary>
        /// The name of the activity period parameter.
        /// </summary>
        public static string ActivityPeriodParameterName
        {
            get { return "ActivityPeriod"; }
        }

        /// <summary>
        /// The default value of the inactivity period parameter in minutes.
        /// </summary>
        public static string DefaultInactivityPeriod { get { return "30"; } }

        /// <summary>
        /// The default checkpoint number of changes.
        /// </summary>
        public static string DefaultCheckpointNumberOfChanges { get { return "20"; } }
        
        /// <summary>
        /// the default value of the activity period in minutes.
        /// </summary>
        public static string DefaultActivityPeriod { get { return "60"; } }

        /// <summary>
        /// Private constructor for AlgorithmFactory to call. 
        /// </summary>
        /// <param name="volumeName">The volume to assign the algorithm.</param>
        /// <param name="rules">The file monitor rules.</param>
        /// <param name="exclusions">The file monitor exclusions.</param>
        /// <param name="parameters">the parameters from the issue mappings For this
        /// algorithm if one or more parameters does not exist, a set of default values
        /// are used.</param>
        private SignificantVersionsAlgorithm(string volumeName, List<string> rules,
            List<string> exclusions, Dictionary<string, string> parameters) :
            base(volumeName, rules, exclusions)
        {
            m_parameters = parameters;

            // Defaults are used first and then replaced one by one by parameters that parse; the
            // values are not range-checked here.
            m_inactivityPeriod = new TimeSpan(0, int.Parse(DefaultInactivityPeriod), 0);
            m_numberOfChanges = int.Parse(DefaultCheckpointNumberOfChanges);
            m_activityPeriod = new TimeSpan(0, int.Parse(DefaultActivityPeriod), 0);
            int parsed;
            if (m_parameters != null)
            {
                if (m_parameters.ContainsKey(InactivityPeriodParameterName) &&
                int.TryParse(m_parameters[InactivityPeriodParameterName], out parsed))
                {
                    // Minutes; for example "45" gives 45 minutes.
                    m_inactivityPeriod = new TimeSpan(0, parsed, 0);
                }
                if (m_parameters.ContainsKey(CheckpointNumberOfChangesParameterName) &&
                    int.TryParse(m_parameters[CheckpointNumberOfChangesParameterName], out parsed))
                {
                    // Zero turns off count-based checkpoints in Execute.
                    m_numberOfChanges = parsed;
                }
                if (m_parameters.ContainsKey(ActivityPeriodParameterName) &&
                    int.TryParse(m_parameters[ActivityPeriodParameterName], out parsed))
                {
                    m_activityPeriod = new TimeSpan(0, parsed, 0);
                }
            }
            // create a timer - will call the timer object every 'due time' which
            // is every 30 seconds. But Nothing happens in the timer callback 
            // unless a file has changed first. The initial time is only 10 seconds.
            // With the timer creation - we keep the m_timer object around
            // and can use it to dispose of the timer.
            // See the Timer object explanation.
            TimerCallback timeDelegate = new TimerCallback(InactivityCheck);
            // The first tick after 10 seconds sees no recorded activity and takes a session-start
            // snapshot.
            m_timer = new Timer(timeDelegate, null, 
                new TimeSpan(0, 0, 10), new TimeSpan(0, 0, 30));
            // The mutex is named, so it is shared by every instance with this Name in the session,
            // across processes too.
            m_mutex = new System.Threading.Mutex(false, Name);
        }

        ~SignificantVersionsAlgorithm()
        {
            Recorder.LogMessage(Recorder.Severity.kInformational,
                Name + " dtor");
        }

        public override void Terminate()
        {
            Recorder.LogMessage(Recorder.Severity.kInformational,
                Name + " Terminate");
            // turn off the timer, this is important as the timer
            // delegate will be called until we stop this!
            m_timer.Dispose();

            // if there's any changes to the file system since the inactivity log
            // then log then
            try
            {
                m_mutex.WaitOne();
                if (m_nbFilesChanged != 0)
                {
                    // Snapshots any changes not yet captured, labelled as session end.
                    CreateSnapshot(ComposeRule(s_resources.GetString("VersioningSessionEnd")));
                }
            }
            finally
            {
                m_mutex.ReleaseMutex();
            }
            base.Terminate();
        }

        /// <summary>
        /// Helper method
        /// </summary>
        /// <param name="preamble"></param>
        /// <returns></returns>
        private string ComposeRule(string preamble)
        {
            // use the m_changes list to compose a rule
            // use preamble + text if we also inform that a session has just started
            string rule = preamble;
            // Counts duplicate rules, so "~c:\a.txt Changed 3 times" comes from three identical
            // entries.
            Dictionary<string, int> countOfFiles = new Dictionary<string, int>();
            foreach (string change in m_changes)
            {
                if (countOfFiles.ContainsKey(change))
                {
                    countOfFiles[change]++;
                }
                else
                {
                    countOfFiles[change] = 1;
                }
            }
            foreach (KeyValuePair<string, int> kvp in countOfFiles)
            {
                rule += "~" + kvp.Key + " " + kvp.Value + " times";
            }
            return rule;
        }

        /// <summary>
        /// Helper method - create a snapshot on the assigned drive
        /// with a message
        /// </summary>
        /// <param name="rule">Snapshot message.</param>
        private void CreateSnapshot(string rule)
        {
            Recorder.LogMessage(Recorder.Severity.kInformational,
                   "SignificantVersionsAlgorithm is creating a snapshot with rule " + rule);
            // The counter and list are reset before the snapshot call, and stay reset even if the
            // snapshot fails.
            m_nbFilesChanged = 0;
            m_changes.Clear();
            Algorithm.CreateSnapshot(VolumeName, rule);
        }

        /// <summary>
        /// This is the timer callback method. It periodically checks to see
        /// if an inactivity snapshot needs to be taken.
        /// </summary>
        /// <param name="state"></param>
        private void InactivityCheck(object state)
        {
            Recorder.LogMessage(Recorder.Severity.kInformational,
                "Inactivity check for drive " + VolumeName +
                " : nb changes is " + m_nbFilesChanged.ToString() +
                " and last activity time is " + m_timeOfLastActivity.ToString());
            // This flag is read outside the mutex, so it only guards loosely against overlapping
            // ticks.
            if (m_inInactivityCheck)
            {
                return;
            }
            try
            {
                m_mutex.WaitOne();
                m_inInactivityCheck = true;
                DateTime currentTime = System.DateTime.Now;
                // Only the first tick before any change lands here; it snapshots the session
                // start.
                if (m_timeOfLastActivity == DateTime.MinValue)
                {
                    CreateSnapshot(ComposeRule(s_resources.GetString("VersioningSessionStart")));
                    m_timeOfLastActivity = currentTime;
                    return;
                }
                // difference between now and the last time of file change
                TimeSpan difference = currentTime - m_timeOfLastActivity;
                Recorder.LogMessage(Recorder.Severity.kInformational,
                                                "Quiet time is " + difference.ToString());
                // Nothing is checked within a minute of the last change, unless the activity period
                // has passed since the first change since the last snapshot.
                if (difference < new TimeSpan(0, 1, 0) &&
                    currentTime - m_startActivityPeriod <= m_activityPeriod)
                {
                    Recorder.LogMessage(Recorder.Severity.kInformational,
                        "Ignoring change because too close to previous one");
                    return;
                }
                if (m_nbFilesChanged != 0)
                {
                    // this is a periodic check to see if we should create a
                    // versioning trigger or just a plain old 'time passes quietly' trigger.
                    if (difference > m_inactivityPeriod)
                    {
                        CreateSnapshot(s_resources.GetString("VersioningSessionInactivity"));
                        m_timeOfLastActivity = currentTime;
                        m_startActivityPeriod = currentTime;
                    }
                    // Measured from the first change since the last snapshot, so a long busy
                    // stretch still gets a snapshot every activity period.
                    difference = currentTime - m_startActivityPeriod;
                    Recorder.LogMessage(Recorder.Severity.kInformational,
                       "Activity time is " + difference.ToString());
                    if (difference > m_activityPeriod)
                    {
                        CreateSnapshot(s_resources.GetString("VersioningSessionActivity"));
                        m_timeOfLastActivity = currentTime;
                        m_startActivityPeriod = currentTime;
                    }
                }
            }
            catch (Exception x)
            {
                Recorder.LogMessage(Recorder.Severity.kError,
                    Name + ".InactivityCheck failed: " + x.ToString());
            }
            finally
            {
                m_inInactivityCheck = false;
                // Runs even on the early returns, so the mutex is always released.
                m_mutex.ReleaseMutex();
            }
        } // end of timer

        /// <summary>
        /// Name property method.
        /// </summary>
        public static string Name
        {
            get { return s_resources.GetString("SignificantVersionsAlgorithm"); }
        }

        /// <summary>
        /// CommandName property method.
        /// </summary>
        public override string CommandName { get { return Name; } }

        /// <summary>
        /// Execute method - called by the file monitor when a file changes.
        /// </summary>
        /// <param name="rule">The rule</param>
        public override void Execute(string rule)
        {
            base.Execute(rule);
            if (!ProcessFile)
            {
                return;
            }
            Recorder.LogMessage(Recorder.Severity.kInformational,
                "SessionAlgorithm is processing the file change");
            DateTime currentTime = System.DateTime.Now;
            try
            {
                m_mutex.WaitOne();
                // Recorded before the one-minute test, so quick changes are still counted and
                // listed in the next snapshot.
                m_changes.Add(rule);
                if (m_nbFilesChanged == 0)
                {
                    m_startActivityPeriod = currentTime;
                }
                ++m_nbFilesChanged;

                Recorder.LogMessage(Recorder.Severity.kInformational,
                                    "Number of files changed is: " + m_nbFilesChanged);

                // On the first change, with no timer tick before it, MinValue gives a huge
                // difference, so it is not skipped.
                TimeSpan difference = currentTime - m_timeOfLastActivity;
                m_timeOfLastActivity = currentTime;
                // A change within a minute of the last one is counted but cannot trigger a
                // checkpoint.
                if (difference < new TimeSpan(0, 1, 0))
                {
                    Recorder.LogMessage(Recorder.Severity.kInformational,
                        "Ignoring change because too close to previous one");
                    return;
                }
                // Uses >= so a count that passed the limit during quick changes fires on the next
                // slower change.
                if (m_numberOfChanges != 0 && m_nbFilesChanged >= m_numberOfChanges)
                {
                    CreateSnapshot(ComposeRule(s_resources.GetString("VersioningCheckpoint")));
                }
            }
            catch (Exception x)
            {
                Recorder.LogMessage(Recorder.Severity.kError,
                    Name + ".Execute failed: " + x.ToString());
            }
            finally
            {
                m_mutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Validate a parameter.
        /// </summary>
        /// <param name="name">The parameter name</param>
        /// <param name="value">The parameters value</param>
        public static void ValidateParameter(string name, string value)
        {
            // Get the values from the parameter definitions list.
            if (!s_parameterDefinitions.ContainsKey(name))
            {
                throw new VersioningException(String.Format(
                    s_resources.GetString("AlgorithmInvalidParameter"), name));
            }
            int theValue;
            // Values must be whole numbers in decimal form.
            if (!int.TryParse(value, out theValue))
            {
                throw new VersioningException(String.Format(
                    s_resources.GetString("AlgorithmInvalidType"),
                    s_resources.GetString(name), "decimal"));
            }

            // Bounds are inclusive; Key is the minimum and Value the maximum.
            if (theValue < s_parameterDefinitions[name].Key ||
              theValue > s_parameterDefinitions[name].Value)
            {
                throw new VersioningException(String.Format(
                        s_resources.GetString("AlgorithmInvalidParameterValue"),
                        s_resources.GetString(name), s_parameterDefinitions[name].Key.ToString(),
                        s_parameterDefinitions[name].Value.ToString()));
            }
        }

        public class ConcreteFactory : Factory
        {
            // refers to the parent object
            public string Name
            {
                get { return SignificantVersionsAlgorithm.Name; }
            }

            // Create - calls the private constructor
            public object Create(string volumeName, List<string> rules,
                List<string> exclusions, Dictionary<string, string> parameters)
            {
                return new SignificantVersionsAlgorithm(volumeName, rules,
                    exclusions, parameters);
            }
        }

        /// <summary>
        /// Get/set the default static values for a parameter.
        /// </summary>
        static SignificantVersionsAlgorithm()
        {
            s_parameterDefinitions = new Dictionary<string, KeyValuePair<int, int>>();
            s_parameterDefinitions.Add(InactivityPeriodParameterName,
                new KeyValuePair<int, int>(1, 1440));
            s_parameterDefinitions.Add(CheckpointNumberOfChangesParameterName,
                new KeyValuePair<int, int>(0, Int32.MaxValue));
            s_parameterDefinitions.Add(ActivityPeriodParameterName,
                new KeyValuePair<int, int>(1, 10080));
        }

        /// <summary>
        /// Manage the lifetime of the resource manager object. Since this is static,
        /// it should really only be loaded once per domain but should be
        /// see by all subtypes.
        /// </summary>
        private static ResourceManager s_resources =
            new ResourceManager("Versioning.Properties.Resources",
                    Assembly.GetExecutingAssembly());

        /// <summary>
        /// Manage the lifetime of the parameter definitions.
        /// </summary>
        private static Dictionary<string, KeyValuePair<int, int>>
            s_parameterDefinitions;

        /// <summary>
        /// The time span for inactivity.
        /// </summary>
        TimeSpan m_inactivityPeriod;

        /// <summary>
        /// The time span for activity.
        /// </summary>
        TimeSpan m_activityPeriod;

        /// <summary>
        /// The number of changes to wait for.
        /// </summary>
        int m_numberOfChanges;

        /// <summary>
        /// The parameters.
        /// </summary>
        Dictionary<string, string> m_parameters;

        /// <summary>
        /// The number of files changed.
        /// </summary>
        UInt32 m_nbFilesChanged;

        /// <summary>
        /// The list of changes.
        /// </summary>
        List<string> m_changes = new List<string>();

        /// <summary>
        /// The time of last activity.
        /// </summary>
        DateTime m_timeOfLastActivity = DateTime.MinValue;

        /// <summary>
        /// the start of the activity period.
        /// </summary>
        DateTime m_startActivityPeriod = DateTime.MinValue;

        // see the Timer object explanation
        Timer m_timer;
        System.Threading.Mutex m_mutex;
        /// <summary>
        /// Set only while InactivityCheck runs, to skip a tick that starts while another is still
        /// going.
        /// </summary>
        bool m_inInactivityCheck;
    }
}        
