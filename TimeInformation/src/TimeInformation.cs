/*
 * Caches shadow-copy data per drive behind one process-local mutex: the volume list, and each
 * drive's points in time and snapshots, all fetched through TimeConnector. Public queries wait up
 * to five seconds for the mutex, refresh entries they find stale, and hand back copies of the
 * cached lists. A full rebuild reloads every drive and puts a FileSystemWatcher on each drive's
 * System Volume Information folder. The watcher handlers mark their drive stale and refresh it,
 * and Evict marks every drive stale. In m_lastUpdate, DateTime.MinValue means stale, and the
 * volume list is refetched at most once a minute.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Threading;
using ZenbeRix;

namespace TimeInformation
{
    /// <summary>
    /// Fields marked [DataMember] are serialized by DataContractSerializer; the sequential Unicode
    /// layout keeps the declared field order and marshals strings as UTF-16 in native calls.
    /// </summary>
    [DataContract]
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct SystemRestorePoint
    {
        [DataMember]
        public long m_creationTime;

        [DataMember]
        public string m_description;

        [DataMember]
        public string m_type;

        [DataMember]
        public uint m_sequenceNumber;
    }

	/// <summary>
	/// Same serialization and layout rules as SystemRestorePoint; m_driveLetter is the key for
	/// every per-drive dictionary in TimeInformation.
	/// </summary>
	[DataContract]
	[StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
	public struct VolumeInformation
	{
        [DataMember]
        public string m_name;

        [DataMember]
        public string m_driveLetter;

        [DataMember]
        public string m_diffAreaName;

        [DataMember]
        public ulong m_volumeSize;

        [DataMember]
        public ulong m_freeSpaceAvailable;

        [DataMember]
        public long m_maxForShadowCopiesSize;

        [DataMember]
        public ulong m_allocatedForShadowCopiesSize;

        [DataMember]
        public ulong m_occupiedByShadowCopiesSize;

        [DataMember]
        public ulong m_numberOfShadowCopies;
	}

	/// <summary>
	/// Same serialization and layout rules as the structs above.
	/// </summary>
	[DataContract]
	[StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
	public struct VolumeSchedule
	{
        [DataMember]
        public string m_volumeName;

        [DataMember]
        public string m_scheduleName;

        [DataMember]
        public DateTime m_startOn;

        [DataMember]
        public DateTime m_stopOn;

        [DataMember]
        public TimeSpan m_startAt;

        [DataMember]
        public TimeSpan m_stopAt;

        [DataMember]
        public string m_period;

        [DataMember]
        public long m_frequency;
	}

    public class TimeInformation
    {
        /// <summary>
        /// Mutex without a name is local to this process; it is still thread-affine, so every
        /// WaitOne here must be released on the same thread, in the finally that follows it where
        /// the code it guards can throw.
        /// </summary>
        Mutex m_mutex = new Mutex(false);
        /// <summary>
        /// Null until the first successful TimeConnector fetch; GetVolumeInformation replaces it
        /// with a fresh copy whenever a new list is fetched.
        /// </summary>
        List<VolumeInformation> m_volumes;
        /// <summary>
        /// Keyed by drive letter, as are m_snapshots, m_fileWatchers and m_lastUpdate.
        /// </summary>
        Dictionary<string, ArrayList> m_pointsInTime;
        /// <summary>
        /// Null means the next query must run the full rebuild; it is set to null when the volume
        /// set changes.
        /// </summary>
        Dictionary<string, FileSystemWatcher> m_fileWatchers;
        /// <summary>
        /// DateTime.MinValue marks a drive as stale; any other value is the time of its last
        /// successful per-drive refresh.
        /// </summary>
        Dictionary<string, DateTime> m_lastUpdate;
        Dictionary<string, List<WcfSnapshotInformation>> m_snapshots;
        DateTime m_lastVolumeUpdate = DateTime.MinValue;
        static ResourceManager s_resources = new ResourceManager("TimeInformation.Properties.Resources",
                                                                  Assembly.GetExecutingAssembly());

        /// <summary>
        /// m_volumes and m_fileWatchers stay null here, so the first query fetches the volumes and
        /// runs the full rebuild.
        /// </summary>
        public TimeInformation()
        {
            m_pointsInTime = new Dictionary<string, ArrayList>();
            m_snapshots = new Dictionary<string, List<WcfSnapshotInformation>>();
            m_lastUpdate = new Dictionary<string, DateTime>();
        }

        public bool GetVolumeInformation(out List<VolumeInformation> volumeInformation, out string errorMessage)
        {
            errorMessage = null;
            volumeInformation = null;

            // Refetches only if at least a minute has passed, e.g. a call 30 seconds after the
            // last fetch leaves volumeInformation null and falls through to copying the cached
            // list. The fetch happens before the mutex is taken.
            if (DateTime.Now - m_lastVolumeUpdate > new TimeSpan(0, 1, 0))
            {
                if (!TimeConnector.GetVolumeInformation(out volumeInformation, out errorMessage))
                    return false;

                m_lastVolumeUpdate = DateTime.Now;
            }

            if (!m_mutex.WaitOne(5000))
            {
                errorMessage = "Operation timeout";
                return false;
            }
            try
            {
                // VolumeListChanged sorts both lists in place, so a fetched list that reaches this
                // point is returned in drive-letter order.
                if ((volumeInformation != null) && VolumeListChanged(m_volumes, volumeInformation))
                {
                    // A changed drive set makes every watcher obsolete; nulling the dictionary
                    // makes the SetInformation call below rebuild all caches and watchers.
                    if (m_fileWatchers != null)
                        foreach (FileSystemWatcher watcher in m_fileWatchers.Values)
                            watcher.Dispose();
                    m_fileWatchers = null;
                }

                if (volumeInformation == null)
                {
                    // Returns a copy, so callers cannot change m_volumes through the returned
                    // list.
                    volumeInformation = new List<VolumeInformation>();
                    foreach (VolumeInformation volume in m_volumes)
                        volumeInformation.Add(volume);
                }
                else
                {
                    m_volumes = new List<VolumeInformation>();
                    foreach (VolumeInformation volume in volumeInformation)
                        m_volumes.Add(volume);
                }

                if (m_fileWatchers == null)
                    SetInformation();
            }
            finally
            {
                m_mutex.ReleaseMutex();
                GC.Collect();
            }

            return true;
        }

        public bool GetPointsInTime(string drive, out ArrayList pointsInTime, out string errorMessage)
        {
            Recorder.LogMessage(Recorder.Severity.Debug, "TimeInformation.GetPointsInTime");
            pointsInTime = null;
            errorMessage = null;

            if (!m_mutex.WaitOne(5000))
            {
                errorMessage = s_resources.GetString("OperationTimeout");
                return false;
            }
            try
            {
                // Short-circuiting means m_lastUpdate is only indexed when the drive is already
                // cached. With no watchers a full rebuild runs and its per-drive errors are only
                // logged; otherwise a failed refresh of this drive is returned to the caller.
                if (!m_pointsInTime.ContainsKey(drive) || (m_lastUpdate[drive] == DateTime.MinValue))
                {
                    if (m_fileWatchers == null)
                        SetInformation();
                    else if (!SetInformation(drive, out errorMessage))
                        return false;
                }

                // A drive still absent after the refresh yields an empty list and true rather than
                // an error.
                pointsInTime = new ArrayList();
                if (m_pointsInTime.ContainsKey(drive))
                    pointsInTime = (ArrayList)m_pointsInTime[drive].Clone();
                if (pointsInTime.Count > 0)
                    Recorder.LogMessage(Recorder.Severity.Debug, "First PiT is " + pointsInTime[0].ToString());
            }
            finally
            {
                m_mutex.ReleaseMutex();
            }

            return true;
        }
        
        public bool GetVolumeSnapshots(string volumeName, out List<WcfSnapshotInformation> snapshotInformation, out string errorMessage)
        {
            snapshotInformation = null;
            errorMessage = null;

            if (!m_mutex.WaitOne(5000))
            {
                errorMessage = s_resources.GetString("OperationTimeout");
                return false;
            }
            try
            {
                // This may run the full rebuild if no volumes are cached yet; it works while the
                // mutex is held because a Mutex may be re-entered by its owning thread.
                string drive = GetDriveFromVolumeName(volumeName);
                if (drive == string.Empty)
                {
                    errorMessage = String.Format(s_resources.GetString("VolumeNotFound"), volumeName);
                    return false;
                }

                // Rules as in GetPointsInTime. If the full rebuild fails to add this drive, the
                // volume is reported not found.
                if (!m_snapshots.ContainsKey(drive) || (m_lastUpdate[drive] == DateTime.MinValue))
                {
                    if (m_fileWatchers == null)
                        SetInformation();
                    else if (!SetInformation(drive, out errorMessage))
                        return false;
                }
                if (!m_snapshots.ContainsKey(drive))
                {
                    errorMessage = String.Format(s_resources.GetString("VolumeNotFound"), volumeName);
                    return false;
                }

                snapshotInformation = new List<WcfSnapshotInformation>();
                // A volume with no snapshot has a null list.
                if (m_snapshots[drive] != null)
                foreach (WcfSnapshotInformation snapshot in m_snapshots[drive])
                    snapshotInformation.Add(snapshot);
            }
            finally
            {
                m_mutex.ReleaseMutex();
            }

            return true;
        }

        /// <summary>
        /// Removes no cached data. It only marks every known drive and the volume list stale, so
        /// the next query refetches them. When the mutex can't be taken within five seconds, it
        /// returns without marking anything.
        /// </summary>
        public void Evict()
        {
            if (!m_mutex.WaitOne(5000))
                return;
            try
            {
                if (m_volumes != null)
                    foreach (VolumeInformation info in m_volumes)
                        m_lastUpdate[info.m_driveLetter] = DateTime.MinValue;

                m_lastVolumeUpdate = DateTime.MinValue;
            }
            finally
            {
                m_mutex.ReleaseMutex();
            }
        }

        #region Private members

        // If all goes as planned m_mutex is held by the caller.
        void SetInformation()
        {
            // Fills m_volumes only when it is null, which can happen outside GetVolumeInformation
            // when GetDriveFromVolumeName calls this. If the fetch fails, everything is left
            // untouched.
            string errorMessage;
            if (m_volumes == null)
            {
                if (!TimeConnector.GetVolumeInformation(out m_volumes, out errorMessage))
                    return;

                m_lastVolumeUpdate = DateTime.Now;
            }

            // Clearing all caches before the loop means a drive whose setup fails three times ends
            // up absent from the caches, so queries report it as not found or empty.
            m_fileWatchers = new Dictionary<string, FileSystemWatcher>();
            m_pointsInTime.Clear();
            m_snapshots.Clear();
            m_lastUpdate.Clear();

            foreach (VolumeInformation volume in m_volumes)
            {
                bool success = false;
                int tries = 0;

                // Each volume gets up to three tries, with one second between them; any exception
                // counts as a failed try.
                while (!success && (tries < 3))
                {
                    try
                    {
                        string drive = volume.m_driveLetter;
                        // Registering the drive as MinValue first lets the per-drive
                        // SetInformation pass its one-second throttle and refresh at once.
                        m_lastUpdate.Add(drive, DateTime.MinValue);
                        // This takes m_mutex again, which works because the caller already owns it
                        // on this thread.
                        SetInformation(drive);

                        // The drive letter is stored without a colon, e.g. "D" gives "D:\System
                        // Volume Information".
                        string path = drive + ":\\System Volume Information";
                        // Watches only the top level of that folder, for names matching the given
                        // pattern; events arrive on thread-pool threads, so the handlers below
                        // take m_mutex themselves.
                        m_fileWatchers[drive] = new FileSystemWatcher(path, @"{*}{*}");
                        m_fileWatchers[drive].IncludeSubdirectories = false;
                        m_fileWatchers[drive].Created += ShadowCopyCreated;
                        m_fileWatchers[drive].Changed += ShadowCopyChanged;
                        m_fileWatchers[drive].Deleted += ShadowCopyDeleted;
                        m_fileWatchers[drive].EnableRaisingEvents = true;
                        success = true;

                        Recorder.LogMessage(Recorder.Severity.Debug, "FileSystemWatcher has been successfully installed for: " + path);
                    }
                    catch (Exception e)
                    {
                        ++tries;
                        Recorder.LogMessage(Recorder.Severity.Error, e.ToString());
                        Thread.Sleep(1000);
                    }
                }
            }
        }

        // If errors occur errorMessage is set and false is returned.  If all goes as planned
        // m_mutex is being held by the caller.
        bool SetInformation(string drive, out string errorMessage)
        {
            // Both lists are fetched before either cache is written, so a failure in either call
            // leaves this drive's entries and its timestamp unchanged.
            errorMessage = null;
            Recorder.LogMessage(Recorder.Severity.Debug, "SetInformation");

            ArrayList pointsInTime = null;
            if (!TimeConnector.GetPointsInTime(drive, ref pointsInTime, out errorMessage))
                return false;

            List<WcfSnapshotInformation> snapshots;
            if (!TimeConnector.GetVolumeSnapshots(drive, out snapshots, out errorMessage))
                return false;

            if (!m_pointsInTime.ContainsKey(drive))
                m_pointsInTime.Add(drive, pointsInTime);
            else
                m_pointsInTime[drive] = pointsInTime;

            if (!m_snapshots.ContainsKey(drive))
                m_snapshots.Add(drive, snapshots);
            else
                m_snapshots[drive] = snapshots;

            // The timestamp is only set on success, so a failed refresh leaves the drive stale and
            // the next query tries again.
            m_lastUpdate[drive] = DateTime.Now;

            return true;
        }

        /// <summary>
        /// Used by the full rebuild and by the watcher handlers. Errors are only logged, never
        /// returned, so a watcher thread never sees an exception from here.
        /// </summary>
        void SetInformation(string drive)
        {
            if (!m_mutex.WaitOne(5000))
            {
                Recorder.LogMessage(Recorder.Severity.Error, "Operation timeout");
                return;
            }
            try
            {
                // This will be blasted every time a change is made to a volume so
                // we have to be careful not to spin the CPU at 100%.
                if ((DateTime.Now - m_lastUpdate[drive]) > new TimeSpan(0, 0, 1))
                {
                    string errorMessage;
                    if (!SetInformation(drive, out errorMessage))
                        Recorder.LogMessage(Recorder.Severity.Error, errorMessage);
                }
            }
            catch (Exception e)
            {
                Recorder.LogMessage(Recorder.Severity.Error, e.ToString());
            }
            finally
            {
                m_mutex.ReleaseMutex();
            }
        }

        void ShadowCopyCreated(object sender, FileSystemEventArgs arguments)
        {
            Recorder.LogMessage(Recorder.Severity.Debug, "Shadow Copy has been created.  Back store is " + arguments.FullPath);
            // The first character of the path is the drive letter, e.g. "C:\System Volume
            // Information\..." gives "C", matching how the paths were built in SetInformation().
            string drive = arguments.FullPath.Substring(0, 1);
            // Setting MinValue forces the refresh below past the one-second throttle. The mark is
            // written under m_mutex, which query threads hold while they read or rebuild the
            // cache; it waits for them, so that no event goes unmarked.
            m_mutex.WaitOne();
            m_lastUpdate[drive] = DateTime.MinValue;
            m_mutex.ReleaseMutex();
            SetInformation(drive);
        }

        void ShadowCopyChanged(object sender, FileSystemEventArgs arguments)
        {
            Recorder.LogMessage(Recorder.Severity.Debug, "Shadow Copy has been changed.  Back store is " + arguments.FullPath);
            string drive = arguments.FullPath.Substring(0, 1);
            // Same marking and refresh as ShadowCopyCreated.
            m_mutex.WaitOne();
            m_lastUpdate[drive] = DateTime.MinValue;
            m_mutex.ReleaseMutex();
            SetInformation(drive);
        }

        void ShadowCopyDeleted(object sender, FileSystemEventArgs arguments)
        {
            Recorder.LogMessage(Recorder.Severity.Debug, "Shadow Copy has been deleted.  Back store was " + arguments.FullPath);
            string drive = arguments.FullPath.Substring(0, 1);
            // Same marking and refresh as ShadowCopyCreated.
            m_mutex.WaitOne();
            m_lastUpdate[drive] = DateTime.MinValue;
            m_mutex.ReleaseMutex();
            SetInformation(drive);
        }

        /// <summary>
        /// Orders volumes by the first character of the drive letter only, by char code; e.g. "C"
        /// against "D" gives -1. An empty or null letter throws.
        /// </summary>
        static int CompareVolumeInformation(VolumeInformation v1, VolumeInformation v2)
        {
            if (string.IsNullOrEmpty(v1.m_driveLetter) || string.IsNullOrEmpty(v2.m_driveLetter))
                throw new ArgumentException();

            if (v1.m_driveLetter[0] == v2.m_driveLetter[0])
                return 0;
            if (v1.m_driveLetter[0] > v2.m_driveLetter[0])
                return 1;
            return -1;
        }

        /// <summary>
        /// Reports a change when either list is null, when the counts differ, or when the sorted
        /// first letters differ at any position. Volumes with the same letters but other changed
        /// fields count as unchanged.
        /// </summary>
        bool VolumeListChanged(List<VolumeInformation> cachedVolumes, List<VolumeInformation> fetchedVolumes)
        {
            if (cachedVolumes == null || fetchedVolumes == null)
                return true;

            if (cachedVolumes.Count != fetchedVolumes.Count)
                return true;

            cachedVolumes.Sort(CompareVolumeInformation);
            fetchedVolumes.Sort(CompareVolumeInformation);
            for (int i = 0; i < cachedVolumes.Count; ++i)
            {
                if (fetchedVolumes[i].m_driveLetter[0] != cachedVolumes[i].m_driveLetter[0])
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Matches m_name exactly, using ordinal string equality. An empty string means either no
        /// match or that the volume list could not be loaded; the caller treats both as volume not
        /// found.
        /// </summary>
        string GetDriveFromVolumeName(string volumeName)
        {
            if (m_volumes == null)
                SetInformation();

            if (m_volumes != null)
                foreach (VolumeInformation info in m_volumes)
                    if (info.m_name == volumeName)
                        return info.m_driveLetter;

            return string.Empty;
        }

        #endregion
    }
}
