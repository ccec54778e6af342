using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using ZenbeRix;

namespace Versioning
{
    /// <summary>
    /// Responsible for monitoring the file system on a drive. 
    /// An object is instantiated for each drive that is configured.
    /// Events are respond to when a file is changed or added.
    /// Calls into a configurable algorithm when a file changes.
    /// </summary>
    class FileMonitor
    {
        /// <summary>
        /// Constructor - initialize the file system watcher. This will 
        /// result in monitoring the file system of the specified drive.
        /// </summary>
        /// <param name="volume">The name of the volume to watch.</param>
        /// <param name="rules">Define which files to monitor.</param>
        /// <param name="exclusions">Define which files to exclude.</param>
        /// <param name="command">Contain the method to call when a file
        /// changes.</param>
        public FileMonitor(string volume, List<string> rules, 
            List<string> exclusions,
            Command command)
        {
            // Only the first character of the volume string is used later, so "c", "c:" and "c:\"
            // all watch the same drive root.
            m_volume = volume;
            m_command = command;
            m_rules = rules;
            m_exclusions = exclusions;
            if (m_rules != null)
            {
                // One watcher per include rule, because a FileSystemWatcher takes a single Filter
                // pattern; the array stays parallel to m_rules by index.
                m_watchers = new FileSystemWatcher[m_rules.Count];
            }
            else
            {
                // With no rules there are no watchers, and Initialize returns at once, so this
                // monitor never raises events.
                m_watchers = null;
            }
            m_suspended = false;
            // Initialize logs and swallows its own failures, so a monitor can be built with some
            // or none of its watchers running.
            Initialize();
        }

        ~FileMonitor()
        {
            // Runs on the finalizer thread; only turns events off and does not take the lock.
            SetRaisingEvents(false);
        }

        /// <summary>
        /// Initialize file monitor.
        /// Is used to initialize upon construction or to resume
        /// after a suspension.
        /// </summary>
        private void Initialize()
        {
            Recorder.LogMessage(Recorder.Severity.kInformational,
                "Initialize file monitor for " + m_volume);
            // Null rules or a terminated monitor (m_watchers set to null) leave nothing to set up.
            if (m_rules == null || m_watchers == null)
            {
                return;
            }
            try
            {
                lock (this)
                {
                    for (int i = 0; i < m_rules.Count; ++i)
                    {
                        Recorder.LogMessage(Recorder.Severity.kInformational,
                            "Setting rule " + m_rules[i]);
                        m_watchers[i] = new FileSystemWatcher();
                        // A null volume or one starting with '*' falls back to the root of the
                        // current drive.
                        if (m_volume != null && m_volume[0] != '*')
                        {
                            // Builds "<letter>:\" from the first character, for example "d" gives
                            // "d:\".
                            m_watchers[i].Path = m_volume[0] + @":\";
                        }
                        else
                        {
                            m_watchers[i].Path = @"\";
                        }
                        // Subdirectories are included so one watcher per rule covers the whole
                        // drive tree.
                        m_watchers[i].IncludeSubdirectories = true;
                        // Attribute and access-time changes are not in the filter; only names and
                        // last-write times raise events.
                        m_watchers[i].NotifyFilter = NotifyFilters.FileName |
                            NotifyFilters.DirectoryName | NotifyFilters.LastWrite;

                        m_watchers[i].Filter = m_rules[i];
                        // Events stay off until every watcher is configured, then SetRaisingEvents
                        // turns them all on together.
                        m_watchers[i].EnableRaisingEvents = false;
                        m_watchers[i].Changed += new
                            FileSystemEventHandler(OnChanged);
                        m_watchers[i].Created += new
                            FileSystemEventHandler(OnChanged);
                        m_watchers[i].Renamed += new
                            RenamedEventHandler(OnRenamed);

                        Recorder.LogMessage(Recorder.Severity.kInformational,
                            "rule " + m_rules[i] + " is set");
                    }
                    // Exclusions are only logged here; they are applied per event in IsExcluded.
                    if (m_exclusions != null)
                    {
                        foreach (string exclusion in m_exclusions)
                        {
                            Recorder.LogMessage(Recorder.Severity.kInformational,
                                "exclusion " + exclusion + " is set");
                        }
                    }
                    // Turned on inside the lock, so no handler can run before every watcher in the
                    // array exists.
                    SetRaisingEvents(true);
                }
            }
            catch (Exception x)
            {
                Recorder.LogMessage(Recorder.Severity.kError,
                    "FileMonitor initialization failed: " + x.Message);
            }
        }

        /// <summary>
        /// Suspend the file monitor. Not used in the current policies because
        /// a snapshot must be taken when a file is saved. The file monitor is never
        /// turned off. Suspend is retained to interface with the algorithms.
        /// </summary>
        public void Suspend()
        {
            Recorder.LogMessage(Recorder.Severity.kInformational, 
                "Entering FileMonitor.Suspend: drive is "+m_volume);
            lock (this)
            {
                SetRaisingEvents(false);
                m_suspended = true;
            }
        }

        /// <summary>
        /// Resume the file monitor. 
        /// Not used in the current policies. See the Suspend method comment.
        /// </summary>
        public void Resume()
        {
            Recorder.LogMessage(Recorder.Severity.kInformational, 
                "Entering FileMonitor.Resume: drive is " + m_volume);
            lock (this)
            {
                m_suspended = false;
                SetRaisingEvents(true);
            }
        }

        /// <summary>
        /// De-instantiate the file system watcher.
        /// </summary>
        public void Terminate()
        {
            Recorder.LogMessage(Recorder.Severity.kInformational, 
                "Entering FileMonitor.Terminate");
            try
            {
                lock (this)
                {
                    // Expects rules to be non-null; with null rules the NullReferenceException
                    // ends up in the catch below and is only logged.
                    for (int i = 0; i < m_rules.Count; ++i)
                    {
                        if (m_watchers[i] != null)
                        {
                            m_watchers[i].EnableRaisingEvents = false;
                            m_watchers[i] = null;
                        }
                    }
                    // Once m_watchers is null, SetRaisingEvents and Initialize do nothing, so a
                    // terminated monitor cannot be resumed.
                    m_watchers = null;
                    // Any handler already waiting on the lock will then find m_command null, and
                    // its exception is only logged.
                    m_command = null;
                }
            }
            catch (Exception x)
            {
                Recorder.LogMessage(Recorder.Severity.kError,
                    "FileMonitor.Terminate failed: " + x.ToString());
            }
        }

        /// <summary>
        /// This routine gets called when a file is changed. Some file 
        /// system operations (access time) result in changed events.
        /// These are eliminated by the IsExcluded function. 
        /// It is also possible for a foo.docx file to be opened indirectly,
        /// for example when processing a foo.odt file. 
        /// This results in a secondary call to this function which is eliminated
        /// by a switch in the FileMonitor class.
        /// </summary>
        private void OnChanged(object source, FileSystemEventArgs arguments)
        {
            // Runs before the lock, so it reads m_command without synchronization; it is null
            // after Terminate.
            Recorder.LogMessage(Recorder.Severity.kInformational, 
                "Command is " + m_command?.CommandName);
            lock (this)
            {
                if (m_suspended)
                {
                    Recorder.LogMessage(Recorder.Severity.kInformational,
                        "FileMonitor is suspended, ignore change");
                    return;
                }
                try
                {
                    // All watchers are switched off while a change is being handled, so changes
                    // made meanwhile, including those made by the command, are not reported; the
                    // finally block turns them back on.
                    SetRaisingEvents(false);
                    // The rule passed to the command is "<full path> <change type>", for example
                    // "c:\docs\a.txt Changed".
                    string rule = arguments.FullPath + " " + arguments.ChangeType;
                    Recorder.LogMessage(Recorder.Severity.kInformational,
                        "File: " + rule);
                    // ignore word file creations
                    if (arguments.ChangeType == WatcherChangeTypes.Created)
                    {
                        // The pattern is not anchored and its dot is unescaped, so any path with
                        // "docx" after at least one character matches, including a directory name.
                        Regex regexWordBackup = new Regex(".*.docx");
                        if (regexWordBackup.IsMatch(arguments.FullPath))
                        {
                            // Returning here still runs the finally block, so events are turned
                            // back on.
                            return;
                        }
                    }
                    if (!IsExcluded(rule))
                    {
                        Recorder.LogMessage(Recorder.Severity.kInformational,
                            "Executing command " + m_command.CommandName);
                        // Execute runs on the watcher's event thread while this monitor's lock is
                        // held; a slow command holds up the next event.
                        m_command.Execute(rule);
                    }
                }
                catch (Exception x)
                {
                    Recorder.LogMessage(Recorder.Severity.kError,
                        "File monitor failed: " + x.ToString());
                }
                finally
                {
                    SetRaisingEvents(true);
                }
            }
        }

        private void OnRenamed(object source, RenamedEventArgs arguments)
        {
            Recorder.LogMessage(Recorder.Severity.kInformational,
                "Command is " + m_command?.CommandName);
            lock (this)
            {
                if (m_suspended)
                {
                    Recorder.LogMessage(Recorder.Severity.kInformational, 
                        "FileMonitor is suspended, ignore rename");
                    return;
                }
                try
                {
                    SetRaisingEvents(false);
                    // fileName is what the exclusions are checked against; it is swapped for the
                    // old path when the rename is a temporary-file save.
                    string fileName = arguments.FullPath;
                    string rule = arguments.FullPath + " " + arguments.ChangeType;
                    Recorder.LogMessage(Recorder.Severity.kInformational, "File: " + rule);
                    string fileNameToCheck =
                        Command.GetFileNameFromChange(rule);
                    // Unanchored, so any name containing "~wrl", digits and one more character
                    // before "tmp" matches.
                    Regex wordTempFile = new Regex("~wrl[0-9]*.tmp");
                    // "[a-f0-9]*" may match zero characters, so this matches any name containing
                    // "tmp" after at least one character; the pptx check on the old name narrows
                    // it.
                    Regex powerPointAutoBackupFile = new Regex("[a-f0-9]*.tmp");
                    Regex pptFileName = new Regex(".*.pptx");
                    string oldFileNameToCheck = Command.GetFileNameFromChange(
                                arguments.OldFullPath + " " + arguments.ChangeType);
                    Recorder.LogMessage(Recorder.Severity.kInformational,
                                "FullPath is " + arguments.FullPath);
                    Recorder.LogMessage(Recorder.Severity.kInformational,
                                "OldPath is " + arguments.OldFullPath);
                    // A rename to the temporary name is reported as a change to the original file,
                    // for example "c:\x.docx Renamed" becomes "c:\x.docx Changed".
                    if (wordTempFile.IsMatch(fileNameToCheck))
                    {
                        Recorder.LogMessage(Recorder.Severity.kInformational,
                                "Word file temp file recognized");
                        rule = arguments.OldFullPath + " Changed";
                        fileName = arguments.OldFullPath;
                    }
                    else if (powerPointAutoBackupFile.IsMatch(fileNameToCheck) &&
                        pptFileName.IsMatch(oldFileNameToCheck))
                    {
                        Recorder.LogMessage(Recorder.Severity.kInformational,
                                "PowerPoint temp file recognized");
                        rule = arguments.OldFullPath + " Changed";
                        fileName = arguments.OldFullPath;
                    }
                    // The exclusion check uses the same path that is reported to the command.
                    if (!IsExcluded(fileName + " " + arguments.ChangeType))
                    {
                        Recorder.LogMessage(Recorder.Severity.kInformational, 
                            "Executing command");
                        m_command.Execute(rule);
                    }
                }
                catch (Exception x)
                {
                    Recorder.LogMessage(Recorder.Severity.kError,
                        "File monitor failed: " + x.ToString());
                }
                finally
                {
                    SetRaisingEvents(true);
                }
            }
        }

        /// <summary>
        /// Helper method - set the EnableRaisingEvents property for all the watchers.
        /// </summary>
        /// <param name="value">Whether to raise events (true) or not (false)</param>
        private void SetRaisingEvents(bool value)
        {
            Recorder.LogMessage(Recorder.Severity.kInformational,
                "SetRaisingEvents(" + value.ToString() + ") for drive " + m_volume);
            try
            {
                // Null after Terminate, and also when no rules were given.
                if (m_watchers == null)
                {
                    return;
                }
                // Loops over m_rules.Count, so it relies on m_watchers having been sized from
                // m_rules.
                for (int i = 0; i < m_rules.Count; ++i)
                {
                    if (m_watchers[i] != null)
                    {
                        m_watchers[i].EnableRaisingEvents = value;
                    }
                }
            }
            catch (Exception x)
            {
                Recorder.LogMessage(Recorder.Severity.kError,
                    "SetRaisingEvents failed: " + x.ToString());
            }
        }

        /// <summary>
        /// Helper method - check whether or not the file is in the exclusions list.
        /// </summary>
        /// <param name="change">The change: the file name, a space and the change type.</param>
        /// <returns></returns>
        private bool IsExcluded(string change)
        {
            if (m_exclusions == null)
            {
                return false;
            }
            // Null exclusions mean nothing is excluded; an empty list gives the same result.
            bool isExcluded = false;
            // The exclusion patterns are matched against the reduced name from
            // GetFileNameFromChange, not against the full path.
            string fileNameToCheck = Command.GetFileNameFromChange(change);
            Recorder.LogMessage(Recorder.Severity.kInformational,
                "fileName is <" + fileNameToCheck + ">");
            foreach (string exclusion in m_exclusions)
            {
                string regExExpression = RuleToRegEx(exclusion);
                // Each pattern is compiled again on every event; an invalid pattern throws, and
                // the caller's catch skips the command for that event.
                Regex exclusionRegex = new Regex(regExExpression);
                Recorder.LogMessage(Recorder.Severity.kInformational,
                    "expression is <" + regExExpression + ">");
                // The first match ends the loop.
                if (exclusionRegex.IsMatch(fileNameToCheck))
                {
                    Recorder.LogMessage(Recorder.Severity.kInformational,
                        "File is excluded");
                    isExcluded = true;
                    break;
                }
            }
            return isExcluded;
        }

        /// <summary>
        /// Helper method to turn a z:\* expression into a \* expression so that
        /// and exception can be defined for a particular drive.
        /// </summary>
        /// <param name="rule">The rule to transform</param>
        /// <returns>The transformed rule.</returns>
        private string RuleToRegEx(string rule)
        {
            string retVal = rule.Replace("*", ".*");

            retVal = retVal.Replace(@"\", @"\\");
            retVal = retVal.Replace(@"/", @"\\");
            // The pattern is lower-cased but the input is not, so matching is case-sensitive
            // against the reduced name.
            retVal = retVal.ToLower();
            return retVal;
        }

        /// <summary>
        /// The volume being monitored initially a single drive but can be 
        /// enhanced to a set of drives.
        /// </summary>
        private string m_volume;

        /// <summary>
        /// The command to call when a file is monitored.
        /// </summary>
        private Command m_command;

        /// <summary>
        /// The rules used to initialize the file system watcher. Allows
        /// the file system watcher to ignore most files which is a performance
        /// optimization. This may need to be changed in the future if some other
        /// application or process is allowed to monitor files.
        /// </summary>
        private List<string> m_rules;

        /// <summary>
        /// Set of exclusions to check against when a change is made. 
        /// This is because initial rules for the file system watcher are not
        /// as powerful as specifying regular expressions. So the rules are used in
        /// a broad filter sense and then the changes are check against the exclusions.
        /// </summary>
        private List<string> m_exclusions;

        /// <summary>
        /// The file system watchers, one per rule.
        /// </summary>
        private FileSystemWatcher[] m_watchers;

        /// <summary>
        /// Whether the file monitor is suspended or not.
        /// </summary>
        private bool m_suspended;
    }
}
