namespace TimeInformation
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Runtime.Serialization;
    using System.Runtime.InteropServices;
    using System.Threading;

    using Recorder = ZenbeRix.Recorder;
    using Program = ZenbeRix.Program;

    /// <summary>
    /// Members are serialized by name through DataContract. Renaming a DataMember field changes the
    /// wire format.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    [DataContract]
    public struct WcfSnapshotInformation
    {
        public enum TriggerType
        {
	        None,
            UserEvent,
            ScheduleEvent,
            UserRequest,
            SystemEvent
        };

        [DataMember]
        public string m_snapshotId; // Shadow copy Id
        [DataMember]
        public long m_time;
        [DataMember]
        public ulong m_size;
        [DataMember]
        public string m_attributes;
        [DataMember]
        public TriggerType m_triggerType;
        [DataMember]
        public string m_rule;
        [DataMember]
        public uint m_sequenceNumber;

        /// <summary>
        /// Matching is exact and case-sensitive. Any other text, including "None", gives None.
        /// </summary>
        public static TriggerType StringToTrigger(string str)
        {
            if (str == "UserEvent")
            {
                return TriggerType.UserEvent;
            }
            else if (str == "ScheduleEvent")
            {
                return TriggerType.ScheduleEvent;
            }
            else if (str == "UserRequest")
            {
                return TriggerType.UserRequest;
            }
            else if (str == "SystemEvent")
            {
                return TriggerType.SystemEvent;
            }
            return TriggerType.None;
        }

        /// <summary>
        /// Gives the same names as the enum's own ToString, so either one round-trips through
        /// StringToTrigger.
        /// </summary>
        public static string TriggerToString(TriggerType type)
        {
            switch (type)
            {
                case WcfSnapshotInformation.TriggerType.None:
                    return "None";
                case WcfSnapshotInformation.TriggerType.UserEvent:
                    return "UserEvent";
                case WcfSnapshotInformation.TriggerType.ScheduleEvent:
                    return "ScheduleEvent";
                case WcfSnapshotInformation.TriggerType.UserRequest:
                    return "UserRequest";
                case WcfSnapshotInformation.TriggerType.SystemEvent:
                    return "SystemEvent";
            }
            return "None";
        }
    }

    class SnapshotMetaData
    {
        /// <summary>
        /// The static constructor runs once, before first use, so the map is loaded before any
        /// lookup or add. The mutex has no name, so it serialises callers only within this process.
        /// </summary>
        static SnapshotMetaData()
        {
            m_mutex = new Mutex();
            m_mutex.WaitOne();
            m_snapshots = new Dictionary<string, Dictionary<string, MetaData>>();
            Read();
            m_mutex.ReleaseMutex();
        }

        public struct MetaData
        {
            public WcfSnapshotInformation.TriggerType m_trigger;
            public string m_rule;
            public UInt32 m_sequenceNumber;
        }

        const string c_fileName = "MetaData.dat";
        private static Dictionary<string, Dictionary<string, MetaData>> m_snapshots;
        private static Mutex m_mutex;

        /// <summary>
        /// Returns false and an empty record (None, "", 0) when the volume or the id is unknown.
        /// The volume is looked up, as AddMetaData keys it, by its first character in upper case.
        /// </summary>
        public static bool GetMetaData(string volumeName, string snapshotId, out MetaData metaData)
        {
            volumeName = volumeName.Substring(0, Math.Min(volumeName.Length, 1)).ToUpper();
            metaData.m_trigger = WcfSnapshotInformation.TriggerType.None;
            metaData.m_rule = "";
            metaData.m_sequenceNumber = 0;
            bool retVal = false;
            m_mutex.WaitOne();
            if (m_snapshots.ContainsKey(volumeName) && m_snapshots[volumeName].ContainsKey(snapshotId))
            {
                metaData = m_snapshots[volumeName][snapshotId];
                retVal = true;
            }
            m_mutex.ReleaseMutex();
            return retVal;
        }

        public static void AddMetaData(string volumeName, string snapshotId, MetaData metaData)
        {
            string adjustedDriveLetter = "";
            // Records are keyed by one uppercase character, so "c:\" and "C:" both become "C". An
            // empty volumeName throws before the mutex is taken.
            adjustedDriveLetter += Char.ToUpper(volumeName[0]);
            m_mutex.WaitOne();
            if (!m_snapshots.ContainsKey(adjustedDriveLetter))
            {
                m_snapshots[adjustedDriveLetter] = new Dictionary<string, MetaData>();
            }
            m_snapshots[adjustedDriveLetter][snapshotId] = metaData;
            // Writing while the mutex is still held keeps another add or clean from changing the
            // map during the save, so the file matches the map.
            Write();
            m_mutex.ReleaseMutex();
        }

        private static void Read()
        {
            // Emptying the map first makes the map reflect only the file's contents.
            m_snapshots.Clear();
            try
            {
                StreamReader file = File.OpenText(Program.GetInstallPath() + "\\" + c_fileName);
                String line = file.ReadLine();
                while (line != null)
                {
                    string[] items = line.Split(',');
                    // Lines without exactly four comma-separated fields are dropped without
                    // logging. This means a partly damaged file still loads its other records.
                    if (items.Length != 4)
                    {
                        line = file.ReadLine();
                        continue;
                    }
                    if (!m_snapshots.ContainsKey(items[0]))
                    {
                        m_snapshots[items[0]] = new Dictionary<string, MetaData>();
                    }
                    MetaData md;
                    md.m_trigger = WcfSnapshotInformation.StringToTrigger(items[2]);
                    md.m_rule = items[3];
                    // The sequence number is not written to the file, so every record loaded from
                    // disk has 0 here.
                    md.m_sequenceNumber = 0; // currently does not persist this
                    m_snapshots[items[0]][items[1]] = md;
                    line = file.ReadLine();
                }
                file.Close();
            }
            catch (System.IO.FileNotFoundException)
            {
                // Ignore. Simply means we don't have data
            }
            catch (Exception ex)
            {
                // Records read before the failure stay in the map, so start-up goes on with
                // partial data.
                String msg = "Failed to read snapshot information: " + ex.Message;
                System.Diagnostics.EventLog.WriteEntry("TimeInformationService", DateTime.Now.ToLongTimeString() + msg, System.Diagnostics.EventLogEntryType.Error);
                Recorder.LogMessage(Recorder.Severity.Warning, msg);
            }
        }

        private static void Write()
        {
            Recorder.LogMessage(Recorder.Severity.Info, "Writing the metadata");
            try
            {
                // CreateText truncates the file, so each write replaces the whole file with the
                // current map.
                // The using closes the file when a write fails too, so later saves can open it.
                using (StreamWriter file = File.CreateText(Program.GetInstallPath() + "\\" + c_fileName))
                {
                    foreach (KeyValuePair<string, Dictionary<string, MetaData>> volume in m_snapshots)
                    {
                        foreach (KeyValuePair<string, MetaData> snapshot in volume.Value)
                        {
                            // Each line has the form "C,<snapshot id>,<trigger>,<rule>". Only the
                            // first character of the volume key is written, and the enum prints as its
                            // name, which StringToTrigger reads back. An id or rule containing a comma
                            // gives more than four fields, and Read then skips that line.
                            String line = "" + volume.Key[0] + "," + snapshot.Key + "," + snapshot.Value.m_trigger + "," + snapshot.Value.m_rule;
                            Console.WriteLine(line);
                            file.WriteLine(line);
                        }
                    }
                    file.Close();
                }
            }
            catch (Exception ex)
            {
                String msg = "Failed to persist snapshot information: " + ex.Message;
                System.Diagnostics.EventLog.WriteEntry("TimeInformationService", DateTime.Now.ToLongTimeString() + msg, System.Diagnostics.EventLogEntryType.Error);
                Recorder.LogMessage(Recorder.Severity.Warning, msg);
            }
        }

        public static void Clean(String driveLetter, List<WcfSnapshotInformation> snapshots)
        {
            System.Diagnostics.EventLog.WriteEntry("TimeInformationService", "SnapshotMetaData.Clean");

            Recorder.LogMessage(Recorder.Severity.Info, "Cleaning the metadata");
            try
            {
                m_mutex.WaitOne();
                if (m_snapshots.ContainsKey(driveLetter))
                {
                    // Ids are collected first and removed afterwards, because a Dictionary cannot
                    // be changed while it is being enumerated.
                    List<string> removedSnapshots = new List<string>();
                    foreach (KeyValuePair<string, MetaData> stored in m_snapshots[driveLetter])
                    {
                        // This is a linear search of the live list for each stored id, so the cost
                        // is entries times snapshots.
                        bool exists = false;
                        foreach (WcfSnapshotInformation snap in snapshots)
                        {
                            if (snap.m_snapshotId == stored.Key)
                            {
                                exists = true;
                                break;
                            }
                        }
                        if (!exists)
                        {
                            removedSnapshots.Add(stored.Key);
                        }
                    }
                    foreach (string id in removedSnapshots)
                    {
                        m_snapshots[driveLetter].Remove(id);
                    }
                    // The file is rewritten only when this volume had entries, even if none were
                    // removed.
                    Write();
                }
                m_mutex.ReleaseMutex();
            }
            catch (Exception ex)
            {
                String msg = "Failed to clean snapshot information: " + ex.Message;
                System.Diagnostics.EventLog.WriteEntry("TimeInformationService", DateTime.Now.ToLongTimeString() + msg, System.Diagnostics.EventLogEntryType.Error);
                Recorder.LogMessage(Recorder.Severity.Warning, msg);
            }
        }
    }
}
