/*
 * Exposes a native snapshot library through managed wrappers. They mount an earlier point in time
 * of a drive, list volumes and their snapshots, create and delete snapshots, resize a volume's
 * diff area and list network shares. Each wrapper calls one extern entry point, copies any
 * returned strings or structures into managed objects, and then hands every native buffer to the
 * matching delete function, so copying has to finish before the delete. Failures come back as
 * false with an error message taken from native text or from a caught interop exception, and the
 * exception is also written to the application event log. The structs at the end carry results
 * across the native boundary and are also marked for data-contract serialization.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Runtime.InteropServices;

using System.Runtime.Serialization;

namespace TimeTraveler {
    /// <summary>
    /// Member values run 0 to 4 in declaration order and are produced by casting the native state
    /// number, so reordering the members changes how native states are read.
    /// </summary>
    public enum ActivationState { Unknown, TrialPeriod, TrialExpired, Activated, Deactivated };

    /// <summary>
    /// Holds only static members. getMountPoint and deleteMountPoint take no arguments, so the
    /// current mount point they act on is held on the native side.
    /// </summary>
    class TimeConnector {
        /// <summary>
        /// CharSet.Auto marshals string arguments as UTF-16 on Windows, which matches the 16-bit
        /// char* buffers the library returns.
        /// </summary>
        [DllImport("VSSTimeTraveler.dll", EntryPoint = "initialize", CharSet = CharSet.Auto)]
        public static extern unsafe void initialize(out char* errorMessage);

        [DllImport("VSSTimeTraveler.dll", EntryPoint = "getNumberOfVersions", CharSet = CharSet.Auto)]
        public static extern int getNumberOfVersions(string drive);

        /// <summary>
        /// Returns nbPoints 64-bit time values through pointsInTime. The wrapper below converts
        /// them and then passes the array to deleteArray.
        /// </summary>
        [DllImport("VSSTimeTraveler.dll", EntryPoint = "getPointsInTime", CharSet = CharSet.Auto)]
        public static extern unsafe bool getPointsInTime(string drive, out Int64* pointsInTime, out int nbPoints,
            out char* errorMessage);

        [DllImport("VSSTimeTraveler.dll", EntryPoint = "mountPointInTime", CharSet = CharSet.Auto)]
        public static extern unsafe bool mountPointInTime(string drive, int pointInTimeIndex, out char* mountPoint,
            out int bufferSize, out char* errorMessage);

        [DllImport("VSSTimeTraveler.dll", EntryPoint = "mountTime", CharSet = CharSet.Auto)]
        public static extern unsafe bool mountTime(string drive, Int64 timestamp, out char* mountPoint,
            out int bufferSize, out char* errorMessage);

        [DllImport("VSSTimeTraveler.dll", EntryPoint = "getMountPoint", CharSet = CharSet.Auto)]
        public static extern unsafe void getMountPoint(out char* mountPoint, out int bufferSize);

        [DllImport("VSSTimeTraveler.dll", EntryPoint = "getVolumeInformation", CharSet = CharSet.Auto)]
        public static extern unsafe bool getVolumeInformation(out IntPtr outArray, out int size, out char* errorMessage);

        [DllImport("VSSTimeTraveler.dll", EntryPoint = "setVolumeDiffAreaSize", CharSet = CharSet.Auto)]
        public static extern unsafe bool setVolumeDiffAreaSize(string volumeName, string diffAreaName, Int64 newSize, out char* errorMessage);

        [DllImport("VSSTimeTraveler.dll", EntryPoint = "getVolumeSnaphots", CharSet = CharSet.Auto)]
        public static extern unsafe bool getVolumeSnaphots(string volumeName, out IntPtr snapshotInformation, out UInt32 size,
            out char* errorMessage);

        [DllImport("VSSTimeTraveler.dll", EntryPoint = "createSnapshot", CharSet = CharSet.Auto)]
        public static extern unsafe bool createSnapshot(string volumeName, out char* errorMessage);

        [DllImport("VSSTimeTraveler.dll", EntryPoint = "deleteSnapshot", CharSet = CharSet.Auto)]
        public static extern unsafe bool deleteSnapshot(string snapshotId, out UInt32 nbDeletedSnapshots, out char* errorMessage);

        /// <summary>
        /// GetNetShares reads the returned block as 2 * nbShares string pointers, alternating share
        /// name and path.
        /// </summary>
        [DllImport("VSSTimeTraveler.dll", EntryPoint = "getNetShares", CharSet = CharSet.Auto)]
        public static extern unsafe bool getNetShares(string serverName, out char** shares, out UInt32 nbShares,
            out char* errorMessage);

        [DllImport("VSSTimeTraveler.dll", EntryPoint = "deleteMountPoint", CharSet = CharSet.Auto)]
        public static extern void deleteMountPoint();

        /// <summary>
        /// Shared release function for error text, mount paths, time arrays and share strings. It
        /// takes void*, so each caller first copies its typed pointer into a void* local.
        /// </summary>
        [DllImport("VSSTimeTraveler.dll", EntryPoint = "deleteArray")]
        public static extern unsafe void deleteArray(ref void* pointer);

        /// <summary>
        /// Volume and snapshot results each have a per-element delete and a whole-array delete; the
        /// wrappers call the element delete inside their loops and the array delete after them.
        /// </summary>
        [DllImport("VSSTimeTraveler.dll", EntryPoint = "deleteVolumeInformation")]
        public static extern void deleteVolumeInformation(ref IntPtr pointer);

        [DllImport("VSSTimeTraveler.dll", EntryPoint = "deleteVolumeInformationArray")]
        public static extern void deleteVolumeInformationArray(ref IntPtr pointer);

        [DllImport("VSSTimeTraveler.dll", EntryPoint = "deleteSnapshotInformation")]
        public static extern void deleteSnapshotInformation(ref IntPtr pointer);

        [DllImport("VSSTimeTraveler.dll", EntryPoint = "deleteSnapshotInformationArray")]
        public static extern void deleteSnapshotInformationArray(ref IntPtr pointer);

        /// <summary>
        /// Starts the native library. A failure is not returned to the caller, only logged as a
        /// warning, so startup continues either way.
        /// </summary>
        public static unsafe void Initialize() {
            char* error = null;

            initialize(out error);

            if (error != null) {
                string errorMessage = InteropUtilities.buildStringFromChars(error, false);
                void* pointer = error;
                deleteArray(ref pointer);
                System.Diagnostics.EventLog.WriteEntry("TimeInformationService", System.DateTime.Now.ToLongTimeString()
                    + " intialize() failed: " + errorMessage,
                    System.Diagnostics.EventLogEntryType.Warning);
            }
        }

        /// <summary>
        /// Returns the native version count for a drive, or 0 if the call throws, so a return of 0
        /// does not tell an empty drive from a failed call.
        /// </summary>
        public static int getNumberOfPointsInTime(string drive) {
            int nbVersions = 0;
            try {
                nbVersions = getNumberOfVersions(drive);
            } catch (Exception ex) {
                System.Diagnostics.EventLog.WriteEntry("TimeInformationService", System.DateTime.Now.ToLongTimeString()
                    + " - getNumberOfPointsInTime() failed: " + ex.Message + ".",
                    System.Diagnostics.EventLogEntryType.Error);
                System.Console.WriteLine("getNumberOfPointsInTime() failed: " + ex.Message + ".");
            }
            return nbVersions;
        }

        /// <summary>
        /// Replaces the caller's list with a new ArrayList holding one DateTime per native point in
        /// time, in native order. Native values are Windows file times, counted in 100-nanosecond
        /// intervals, which DateTime.FromFileTime turns into local time; two values 10,000,000
        /// apart come out one second apart. Returns true only when the native call succeeded. A
        /// thrown exception leaves success false and the list empty.
        /// </summary>
        public static unsafe bool getPointsInTime(string drive, ref ArrayList pointsInTime, out string errorMessage) {
            errorMessage = null;
            pointsInTime = new ArrayList();
            bool result = false;
            int nb = 0;
            Int64* volumePointsInTime = null;
            char* error = null;
            void* pointer;
            bool success = false;
            try {
                success = getPointsInTime(drive, out volumePointsInTime, out nb, out error);
            } catch (Exception ex) {
                errorMessage = ex.Message;
                System.Diagnostics.EventLog.WriteEntry("TimeInformationService", System.DateTime.Now.ToLongTimeString()
                    + " - getPointsInTime() failed: " + ex.Message + ".",
                    System.Diagnostics.EventLogEntryType.Error);
                System.Console.WriteLine("getPointsInTime() failed: " + ex.Message);
            }

            if (success) {
                if (volumePointsInTime != null) {
                    for (int i = 0; i < nb; i++) {
                        DateTime pointInTime = DateTime.FromFileTime(volumePointsInTime[i]);
                        pointsInTime.Add(pointInTime);
                    }
                }
                pointer = volumePointsInTime;
                deleteArray(ref pointer);
                result = true;
            } else if (error != null) {
                errorMessage = InteropUtilities.buildStringFromChars(error, false);
                pointer = error;
                deleteArray(ref pointer);
            }
            return result;
        }


        /// <summary>
        /// Mounts the point in time at the given index on the drive and returns its path. The path
        /// is copied only after the native call reports success, then passed to deleteArray. On
        /// failure mountPoint stays null.
        /// </summary>
        public static unsafe bool mountPointInTime(string drive, int pointInTimeIndex, out string mountPoint, out string errorMessage) {
            errorMessage = null;

            char* path;
            char* error = null;
            int bufferSize;
            void* pointer;
            mountPoint = null;

            try {
                if (!mountPointInTime(drive, pointInTimeIndex, out path, out bufferSize, out error)) {
                    if (error != null) {
                        errorMessage = InteropUtilities.buildStringFromChars(error, false);
                        pointer = error;
                        deleteArray(ref pointer);
                    }
                    return false;
                }
            } catch (Exception ex) {
                errorMessage = ex.Message;
                System.Diagnostics.EventLog.WriteEntry("TimeInformationService", System.DateTime.Now.ToLongTimeString()
                + " - mountPointInTime() failed: " + ex.Message + ".",
                System.Diagnostics.EventLogEntryType.Error);
                System.Console.WriteLine("mountPointInTime() failed: " + ex.Message);
                return false;
            }
            mountPoint = InteropUtilities.buildStringFromChars(path, false);
            pointer = path;
            deleteArray(ref pointer);
            return true;
        }

        /// <summary>
        /// Works like mountPointInTime but selects the point by a 64-bit timestamp instead of an
        /// index, and also prints the resulting mount path to the console.
        /// </summary>
        public static unsafe bool mountTime(string drive, Int64 timestamp, out string mountPoint, out string errorMessage) {
            errorMessage = null;

            char* path;
            char* error = null;
            int bufferSize;
            void* pointer;
            mountPoint = null;

            try {
                if (!mountTime(drive, timestamp, out path, out bufferSize, out error)) {
                    if (error != null) {
                        errorMessage = InteropUtilities.buildStringFromChars(error, false);
                        pointer = error;
                        deleteArray(ref pointer);
                    }
                    return false;
                }
            } catch (Exception ex) {
                errorMessage = ex.Message;
                System.Diagnostics.EventLog.WriteEntry("TimeInformationService", System.DateTime.Now.ToLongTimeString()
                    + " - mountTime() failed: " + ex.Message + ".",
                    System.Diagnostics.EventLogEntryType.Error);
                System.Console.WriteLine("mountPointInTime() failed: " + ex.Message);
                return false;
            }
            mountPoint = InteropUtilities.buildStringFromChars(path, false);
            System.Console.WriteLine("Mount point is {0}.", mountPoint);
            pointer = path;
            deleteArray(ref pointer);
            return true;
        }

        /// <summary>
        /// Reads the current mount path from the native side. Returns an empty string if the call
        /// throws; otherwise returns the copied path after releasing the native buffer.
        /// </summary>
        public static unsafe string getMountPoint() {
            char* path;

            int bufferSize;
            try {
                getMountPoint(out path, out bufferSize);
            } catch (Exception ex) {
                System.Diagnostics.EventLog.WriteEntry("TimeInformationService", System.DateTime.Now.ToLongTimeString()
                    + " - getMountPoint() failed: " + ex.Message + ".",
                    System.Diagnostics.EventLogEntryType.Error);
                System.Console.WriteLine("getMountPoint() failed: " + ex.Message);
                return "";
            }
            string mountPoint = InteropUtilities.buildStringFromChars(path, false);
            void* pointer = path;
            deleteArray(ref pointer);
            return mountPoint;
        }

        /// <summary>
        /// Builds one VolumeInformation per native entry. Native error text, when present, is
        /// copied, released and logged even if the call succeeded, so a true return can come with a
        /// non-null errorMessage. On failure any returned array is released and volumeInformation
        /// stays null.
        /// </summary>
        public static unsafe bool GetVolumeInformation(out List<VolumeInformation> volumeInformation, out string errorMessage) {
            errorMessage = null;
            volumeInformation = null;
            int nbVolumes = 0;
            IntPtr array = IntPtr.Zero;
            try {
                char* error = null;
                bool success = getVolumeInformation(out array, out nbVolumes, out error);
                if (error != null) {
                    errorMessage = InteropUtilities.buildStringFromChars(error, false);
                    void* pointer = error;
                    deleteArray(ref pointer);
                    System.Diagnostics.EventLog.WriteEntry("TimeInformationService", System.DateTime.Now.ToLongTimeString()
                        + " - getVolumeInformation() failed: " + errorMessage,
                        System.Diagnostics.EventLogEntryType.Error);
                }
                if (!success) {
                    if (array != IntPtr.Zero)
                        deleteVolumeInformationArray(ref array);
                    return false;
                }

                volumeInformation = new List<VolumeInformation>();
                IntPtr volumeIt = array;
                // Walks the native array by pointer arithmetic: element i starts at array + i *
                // Marshal.SizeOf(VolumeInformation). With a marshaled size S, the third volume is
                // read at array + 2S. This only lines up while the struct's field order matches
                // the native layout.
                for (int i = 0; i < nbVolumes; i++) {
                    VolumeInformation volume = new VolumeInformation();
                    volume = (VolumeInformation)Marshal.PtrToStructure(volumeIt, typeof(VolumeInformation));
                    volumeInformation.Add(volume);
                    // Marshal.PtrToStructure has already copied the element's strings into managed
                    // strings, so each element's native data is released right after copying, and
                    // the array itself only after the loop.
                    deleteVolumeInformation(ref volumeIt);
                    volumeIt = (IntPtr)((long)(IntPtr)volumeIt + Marshal.SizeOf(volume));
                }
                deleteVolumeInformationArray(ref array);
            } catch (Exception ex) {
                // Releases the array if the native call returned one, before the exception is
                // reported.
                if (array != IntPtr.Zero)
                    deleteVolumeInformationArray(ref array);
                errorMessage = ex.Message;
                System.Diagnostics.EventLog.WriteEntry("TimeInformationService", System.DateTime.Now.ToLongTimeString()
                    + " - getVolumeInformation() failed: " + ex.Message + ".",
                    System.Diagnostics.EventLogEntryType.Error);
                System.Console.WriteLine("getVolumeInformation() failed: " + ex.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Passes the new diff area size to the native side and returns its result. Error text is
        /// copied, released and logged whenever present, whether or not the call succeeded.
        /// </summary>
        public static unsafe bool SetVolumeDiffAreaSize(string volumeName, string diffAreaName, Int64 newSize, out string errorMessage) {
            errorMessage = null;
            bool success = false;
            char* error = null;
            try {
                success = setVolumeDiffAreaSize(volumeName, diffAreaName, newSize, out error);
                if (error != null) {
                    errorMessage = InteropUtilities.buildStringFromChars(error, false);
                    void* pointer = error;
                    deleteArray(ref pointer);
                    System.Diagnostics.EventLog.WriteEntry("TimeInformationService", System.DateTime.Now.ToLongTimeString()
                        + " setVolumeDiffArea() failed: " + errorMessage + ".",
                        System.Diagnostics.EventLogEntryType.Error);
                }
            } catch (Exception ex) {
                errorMessage = ex.Message;
                System.Diagnostics.EventLog.WriteEntry("TimeInformationService", System.DateTime.Now.ToLongTimeString()
                    + " - setVolumeDiffArea() failed: " + ex.Message + ".",
                    System.Diagnostics.EventLogEntryType.Error);
                return false;
            }
            return success;
        }

        /// <summary>
        /// Reads a volume's snapshots the same way GetVolumeInformation reads volumes. A successful
        /// call with zero snapshots or no array returns true with snapshotInformation left null, so
        /// callers get null rather than an empty list.
        /// </summary>
        public static unsafe bool GetVolumeSnapshots(string volumeName, out List<WcfSnapshotInformation> snapshotInformation,
                out string errorMessage) {
            errorMessage = null;
            snapshotInformation = null;
            UInt32 nbSnapshot = 0;
            IntPtr array = IntPtr.Zero;
            try {
                char* error = null;
                bool success = getVolumeSnaphots(volumeName, out array, out nbSnapshot, out error);
                if (error != null) {
                    errorMessage = InteropUtilities.buildStringFromChars(error, false);
                    void* pointer = error;
                    deleteArray(ref pointer);
                    System.Diagnostics.EventLog.WriteEntry("TimeInformationService", System.DateTime.Now.ToLongTimeString()
                        + " getVolumeSnapshots() failed: " + errorMessage,
                        System.Diagnostics.EventLogEntryType.Error);
                }
                if (!success)
                    return false;

                if (nbSnapshot != 0 && array != IntPtr.Zero) {
                    snapshotInformation = new List<WcfSnapshotInformation>();
                    IntPtr snapshotIt = array;
                    // Uses the same stride walk as the volume loop: entry i is at array + i *
                    // Marshal.SizeOf(WcfSnapshotInformation), and each entry is released after it
                    // is copied.
                    for (uint i = 0; i < nbSnapshot; i++) {
                        WcfSnapshotInformation snapshot = new WcfSnapshotInformation();
                        snapshot = (WcfSnapshotInformation)Marshal.PtrToStructure(snapshotIt, typeof(WcfSnapshotInformation));
                        snapshotInformation.Add(snapshot);
                        deleteSnapshotInformation(ref snapshotIt);
                        snapshotIt = (IntPtr)((long)(IntPtr)snapshotIt + Marshal.SizeOf(snapshot));
                    }
                    deleteSnapshotInformationArray(ref array);
                }
            } catch (Exception ex) {
                errorMessage = ex.Message;
                System.Diagnostics.EventLog.WriteEntry("TimeInformationService", System.DateTime.Now.ToLongTimeString()
                    + " - getVolumeSnaphots() failed: " + ex.Message + ".",
                    System.Diagnostics.EventLogEntryType.Error);
                System.Console.WriteLine("getVolumeSnaphots() failed: " + ex.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Asks the native side to snapshot the volume. A true return only means the call reported
        /// success; no snapshot id or time comes back.
        /// </summary>
        public static unsafe bool CreateSnapshot(string volumeName, out string errorMessage) {
            errorMessage = null;
            char* error = null;

            try {
                if (!createSnapshot(volumeName, out error)) {
                    if (error != null) {
                        errorMessage = InteropUtilities.buildStringFromChars(error, false);
                        void* pointer = error;
                        deleteArray(ref pointer);
                    }
                    return false;
                }
            } catch (Exception ex) {
                errorMessage = ex.Message;
                System.Diagnostics.EventLog.WriteEntry("TimeInformationService", System.DateTime.Now.ToLongTimeString()
                    + " - createSnapshot() failed: " + ex.Message + ".",
                    System.Diagnostics.EventLogEntryType.Error);
                System.Console.WriteLine("createSnapshot() failed: " + ex.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Deletes by snapshot id and passes back the native count of deleted snapshots. The count
        /// stays 0 if the call throws before setting it.
        /// </summary>
        public static unsafe bool DeleteSnapshot(string snapshotId, out UInt32 nbDeletedSnapshots, out string errorMessage) {
            errorMessage = null;
            nbDeletedSnapshots = 0;
            char* error = null;

            try {
                if (!deleteSnapshot(snapshotId, out nbDeletedSnapshots, out error)) {
                    if (error != null) {
                        errorMessage = InteropUtilities.buildStringFromChars(error, false);
                        void* pointer = error;
                        deleteArray(ref pointer);
                    }
                    return false;
                }
            } catch (Exception ex) {
                errorMessage = ex.Message;
                System.Diagnostics.EventLog.WriteEntry("TimeInformationService", System.DateTime.Now.ToLongTimeString()
                    + " - deleteSnapshot() failed: " + ex.Message + ".",
                    System.Diagnostics.EventLogEntryType.Error);
                System.Console.WriteLine("deleteSnapshot() failed: " + ex.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Lists the server's shares as a flat ArrayList that alternates share name and path, so
        /// share k is at index 2k and its path at 2k + 1. On native failure shares stays null.
        /// </summary>
        public static unsafe bool GetNetShares(string serverName, out ArrayList shares, out string errorMessage) {
            errorMessage = null;
            shares = null;
            errorMessage = null;
            char* error = null;
            char** sharesPointer = null;
            UInt32 nbShares = 0;
            void* pointer = null;
            try {
                if (!getNetShares(serverName, out sharesPointer, out nbShares, out error)) {
                    if (error != null) {
                        errorMessage = InteropUtilities.buildStringFromChars(error, false);
                        pointer = error;
                        deleteArray(ref pointer);
                    }
                    return false;
                }

                shares = new ArrayList();
                // Each pass uses two entries: the body advances i once between name and path, and
                // the loop header advances it again. With nbShares 3, passes start at i = 0, 2 and
                // 4 and read all six pointers.
                for (UInt32 i = 0; i < nbShares * 2; i++) {
                    // Every string is copied before its pointer goes to deleteArray, and the outer
                    // pointer array is released only after all strings are.
                    string netName = InteropUtilities.buildStringFromChars(sharesPointer[i], false);
                    pointer = sharesPointer[i++];
                    deleteArray(ref pointer);
                    string path = InteropUtilities.buildStringFromChars(sharesPointer[i], false);
                    pointer = sharesPointer[i];
                    deleteArray(ref pointer);
                    shares.Add(netName);
                    shares.Add(path);
                }
                pointer = sharesPointer;
                deleteArray(ref pointer);
            } catch (Exception ex) {
                System.Diagnostics.EventLog.WriteEntry("TimeInformationService", System.DateTime.Now.ToLongTimeString()
                    + " - GetNetShares() failed: " + ex.Message + ".", System.Diagnostics.EventLogEntryType.Error);
                System.Console.WriteLine("deleteSnapshot() failed: " + ex.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Asks the native side to remove the current mount point. Any exception is logged and not
        /// rethrown, and the caller gets no result either way.
        /// </summary>
        public static void DeleteMountPoint() {
            try {
                deleteMountPoint();
            } catch (Exception ex) {
                System.Diagnostics.EventLog.WriteEntry("TimeInformationService", System.DateTime.Now.ToLongTimeString()
                    + " - DeleteMountPoint() failed: " + ex.Message + ".",
                    System.Diagnostics.EventLogEntryType.Error);
            }
        }
    }

    /// <summary>
    /// Read from native memory with Marshal.PtrToStructure, so fields are taken in declared order
    /// and strings as UTF-16 pointers. Adding, removing or reordering a field shifts every later
    /// field and the stride used in GetVolumeInformation. DataContract and DataMember let the same
    /// struct also be serialized as a data contract.
    /// </summary>
    [DataContract]
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct VolumeInformation {
        [DataMember]
        public string m_name;
        [DataMember]
        public string m_driveLetter;
        [DataMember]
        public string m_diffAreaName;
        [DataMember]
        public UInt64 m_volumeSize;
        [DataMember]
        public UInt64 m_freeSpaceAvailable;
        [DataMember]
        public Int64 m_maxForShadowCopiesSize;
        [DataMember]
        public UInt64 m_allocatedForShadowCopiesSize;
        [DataMember]
        public UInt64 m_occupiedByShadowCopiesSize;
        [DataMember]
        public UInt64 m_numberOfShadowCopies;

    }

    /// <summary>
    /// Groups a volume's schedule for data-contract serialization. Start and stop dates and start
    /// and stop times of day are kept in separate DateTime and TimeSpan fields.
    /// </summary>
    [DataContract]
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct VolumeSchedule {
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
        public Int64 m_frequency;
    }

    /// <summary>
    /// Walked as a native array in GetVolumeSnapshots, so its three fields must keep their order
    /// and types to match the native element layout and size.
    /// </summary>
    [DataContract]
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct WcfSnapshotInformation {
        [DataMember]
        public string m_snapshotId;
        [DataMember]
        public Int64 m_time;
        [DataMember]
        public string m_attributes;
    }
}
