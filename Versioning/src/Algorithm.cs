using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Resources;
using System.Reflection;
using System.Diagnostics;
using ZenbeRix;
using TimeInformation;

namespace Versioning
{
    /// <summary>
    /// Base class for all algorithms.
    /// Allow brokering between the file monitor and the algorithms.
    /// Also used for ValidateParameter calls.
    /// </summary>
    public class Algorithm: Command
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="volume">The volume to set the file monitor on.</param>
        /// <param name="rules">Any rules on how to filter file changes.</param>
        /// <param name="exclusions">Any exclusions on how to filter file changes.</param>
        public Algorithm(string volume, List<string> rules, List<string> exclusions)
        {
            // Keeps only the drive letter, so "d", "d:" and "d:\anything" all become "d:\".
            if (volume != null)
            {
                m_volume = volume[0] + @":\";
            }
            else
            {
                m_volume = null;
            }
            m_rules = rules;
            m_exclusions = exclusions;
            // Passes this object as the command, so the monitor calls back into the overridden
            // Execute of the subclass.
            m_fileMonitor = new FileMonitor(m_volume, m_rules, m_exclusions, this);
        }

        /// <summary>
        /// Protected empty constructor to be used with static methods. Algorithms 
        /// like NoVersionAlgorithm are sometimes called with static methods and/or
        /// without constructors being called. So when a method needs to be able to log
        /// and/or throw it relies on using the resource strings. Some of these 
        /// messages are not customizable because they should never happen. 
        /// Others are localizable.
        /// </summary>
        protected Algorithm()
        {
        }

        /// <summary>
        /// A static method to validate parameters for an algorithm. No virtual classes
        /// in C#, so it has to be done this way.
        /// </summary>
        /// <param name="algorithmName">The algorithm name to validate for.</param>
        /// <param name="name">The parameter name</param>
        /// <param name="value">The parameter value</param>
        public static void ValidateParameter(string algorithmName,
            string name, string value)
        {
            try
            {
                // The display name ("Significant Versions") names the class
                // Versioning.SignificantVersionsAlgorithm of this assembly.
                Type algorithmType = Type.GetType("Versioning." + algorithmName.Replace(" ", "") + "Algorithm");
                if (algorithmType != null)
                {
                    // we know that this exists because we test it in the configuration
                    MethodInfo validateParameter = algorithmType.GetMethod("ValidateParameter",
                        BindingFlags.Public | BindingFlags.Static);
                    // Arguments must match the static method's (name, value) signature exactly, or
                    // Invoke throws.
                    object[] args = new object[] { name, value };
                    // we don't care about the return value. If the function returns
                    // an error it will cause an exception
                    validateParameter.Invoke(null, args);
                }
                else
                {
                    // Also caught by the block below, so an unknown name is reported with the
                    // ValidateParameterFailed message around it.
                    throw new VersioningException(
                        String.Format(s_resources.GetString("UnknownAlgorithm"),
                        algorithmName));
                }
            }
            catch (Exception x)
            {
                string error = String.Format(s_resources.GetString("ValidateParameterFailed"),
                    name, (x.InnerException ?? x).Message);
                Recorder.LogMessage(Recorder.Severity.kError, error);
                // Writes to the Windows event log under that source as well as to the Recorder
                // log.
                EventLog.WriteEntry("TimeInformationService", error);
                throw new VersioningException(error);
            }
        }

        /// <summary>
        /// Overrides of CommandName and Execute methods from the Command class.
        /// </summary>
        public override string CommandName { get { return "Algorithm"; } }

        /// <summary>
        /// Suspend the file monitor. Used by AlgorithmTester (at this point)
        /// Not used in other processes at this point.
        /// </summary>
        public virtual void Suspend()
        {
            if (m_fileMonitor != null)
            {
                m_fileMonitor.Suspend();
            }
        }

        /// <summary>
        /// Resume the file monitor. Used by AlgorithmTester.
        /// </summary>
        public virtual void Resume()
        {
            if (m_fileMonitor != null)
            {
                m_fileMonitor.Resume();
            }
        }

        /// <summary>
        /// Clone the Algorithm. Used by AlgorithmTester.
        /// </summary>
        /// <returns></returns>
        public virtual Algorithm Clone()
        {
            // This goes through the public constructor, so the clone gets its own new FileMonitor
            // and watchers.
            return new Algorithm(m_volume, m_rules, m_exclusions);
        }

        /// <summary>
        /// Helper method to clone the real properties of the Algorithm. Can only
        /// be called from subclasses that rely on this Algorithm. The FileMonitor is
        /// cloned at the same time.
        /// </summary>
        /// <param name="clone"></param>
        protected void Clone(Algorithm clone)
        {
            // Throws if m_volume is null. String.Clone returns the same instance.
            clone.m_volume = (string)m_volume.Clone();
            if (clone.m_rules == null)
            {
                clone.m_rules = new List<string>();
            }
            foreach (string rule in m_rules)
            {
                clone.m_rules.Add(rule);
            }
            if (m_exclusions != null)
            {
                clone.m_exclusions = new List<string>(m_exclusions);
            }
            // The new monitor receives the clone's own copies of the rule and exclusion lists.
            clone.m_fileMonitor = new FileMonitor(clone.m_volume, clone.m_rules, clone.m_exclusions, clone);
        }

        /// <summary>
        /// Get the volume name that the algorithm is currently assigned to.
        /// This is used to create a snapshot with the name of the volume when
        /// an algorithm needs to create a snapshot (checkpoint) 
        /// because of some algorithmic rule.
        /// </summary>
        public string VolumeName { get { return m_volume; } }       
        
        /// <summary>
        /// Execute the Algorithm. This is the callback from the file monitor
        /// when a file yanges. A subclass will call the method of this super class, too.
        /// </summary>
        /// <param name="rule">The rule that identified the change for example:
        /// c:\foo.doc changed.</param>
        public override void Execute(string rule)
        {
            base.Execute(rule);
        }

        /// <summary>
        /// Helper method creates a snapshot on the specified volume with a message.
        /// </summary>
        /// <param name="volumeName">The volume to create the snapshot on.</param>
        /// <param name="rule">The message to attach to the snapshot.</param>
        public static void CreateSnapshot(string volumeName, string rule)
        {
            string message;
            string snapshotId;
            // A failure is logged and written to the event log, not thrown, so callers carry on as
            // if the snapshot was taken.
            if (!TimeConnector.CreateSnapshot(volumeName,
                   WcfSnapshotInformation.TriggerType.UserEvent, rule,
                   out snapshotId, out message))
            {
                string entry = "Failed to create snapshot: " + message;
                Recorder.LogMessage(Recorder.Severity.kError, entry);
                // write EventLog
                EventLog.WriteEntry("TimeInformationService",
                    DateTime.Now.ToLongTimeString() + entry,
                    EventLogEntryType.Error);
            }
            else
            {
                Recorder.LogMessage(Recorder.Severity.kInformational,
                    "Snapshot " + snapshotId +
                    " was created on volume " + volumeName);
            }
        }

        public virtual void Terminate()
        {
            if (m_fileMonitor != null)
            {
                m_fileMonitor.Terminate();
            }
        }

        /// <summary>
        /// The volume (on this drive) to monitor.
        /// </summary>
        private string m_volume;

        /// <summary>
        /// The rules used to set up the file monitor.
        /// </summary>
        private List<string> m_rules;

        /// <summary>
        /// The exceptions used by the file monitor.
        /// </summary>
        private List<string> m_exclusions;

        /// <summary>
        /// The file monitor used by this algorithm.
        /// </summary>
        private FileMonitor m_fileMonitor;

        /// <summary>
        /// Manage the lifetime of the resource manager object. Since this is static,
        /// it should really only be loaded once per domain but should be
        /// see by all subtypes.
        /// </summary>
        private static ResourceManager s_resources =
            new ResourceManager("Versioning.Properties.Resources",
                    Assembly.GetExecutingAssembly());
    }
}
