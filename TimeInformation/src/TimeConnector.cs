using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Resources;
using System.Reflection;
using ZenbeRix;

namespace TimeInformation
{
    /// <summary>
    /// Wrapper class providing extern functions in order to call informations in the vss lib
    /// </summary>
    public class TimeConnector
    {
        #region extern functions

        /// <summary>
        /// Initialize the vss lib
        /// </summary>
        /// <param name="errorMessage">Error message if something goes wrong</param>
        [DllImport("VSSTimeTraveler.dll", CharSet = CharSet.Auto)]
        public static extern unsafe void initialize(out char* errorMessage);

        /// <summary>
        /// Get the number of versions available on the drive volume 
        /// </summary>
        /// <param name="drive">The drive on which we want to count the number of versions available</param>
        /// <returns>The number of versions</returns>
        [DllImport("VSSTimeTraveler.dll", CharSet = CharSet.Auto)]
        public extern static int getNumberOfVersions(string drive);

        /// <summary>
        /// Get the points in time available on the drive (in milliseconds from 01/01/1970
        /// </summary>
        /// <param name="drive">The drive on which we want to get the points in time available</param>
        /// <param name="pointsInTime">Sorted array that contains all the point in time available</param>
        /// <param name="nbPoints">Nb of the points in time available</param>
        /// <returns>true if succeeded, false otherwise</returns>
        [DllImport("VSSTimeTraveler.dll", CharSet = CharSet.Auto)]
        public extern static unsafe bool getPointsInTime(string drive, out long* pointsInTime, out int nbPoints, out char* errorMessage);

        /// <summary>
        /// Mount the point in time which correspond to the pointInTimeIndex
        /// </summary>
        /// <param name="pointInTimeIndex">The index of the point in time that we want to mount</param>
        /// <param name="mountPoint">The folder mount point where we mount the point in time</param>
        /// <param name="bufferSize">The size of the buffer</param>
        /// <returns>true if the mount point is created properly, false otherwise</returns>
        [DllImport("VSSTimeTraveler.dll", CharSet = CharSet.Auto)]
        public extern static unsafe bool mountPointInTime(string drive, int pointInTimeIndex, out char* mountPoint, out int bufferSize, out char* errorMessage);

        /// <summary>
        /// Mount the point in time which correspond to the timestamp
        /// </summary>
        /// <param name="drive">The drive</param>
        /// <param name="timestamp">The time that we want to mount</param>
        /// <param name="mountPoint">The folder mount point where we mount the point in time</param>
        /// <param name="bufferSize">The size of the buffer</param>
        /// <param name="errorMessage">Error message if something goes wrong</param>
        /// <returns>true if the mount point is created properly, false otherwise</returns>
        [DllImport("VSSTimeTraveler.dll", CharSet = CharSet.Auto)]
        public extern static unsafe bool mountTime(string drive, long timestamp, out char* mountPoint, out int bufferSize, out char* errorMessage);

        /// <summary>
        /// Return the mount point
        /// </summary>
        /// <param name="mountPoint">The folder mount point where we mount the point in time</param>
        /// <param name="bufferSize">The size of the buffer</param>
        /// <returns>true if the mount point is found properly, false otherwise</returns>
        [DllImport("VSSTimeTraveler.dll", CharSet = CharSet.Auto)]
        public extern static unsafe bool getMountPoint(out char* mountPoint, out int bufferSize);

        /// <summary>
        /// Return drive informations for all volumes
        /// </summary>
        /// <param name="outArray">Informations about the volume</param>
        /// <param name="size">The number of elements in the outArray array</param>
        /// <param name="errorMessage">Error message if something goes wrong</param>
        /// <returns>true if the informations were properly retrived, false otherwise</returns>
        [DllImport("VSSTimeTraveler.dll", CharSet = CharSet.Auto)]
        public extern static unsafe bool getVolumeInformation(out IntPtr outArray, out int size, out char* errorMessage);

        /// <summary>
        /// Set the maximum size of a shadow copy area
        /// </summary>
        /// <param name="volumeName">The name of the volume</param>
        /// <param name="diffAreaName">The location of the shadow copy storage</param>
        /// <param name="newSize">The amount of storage to be allocated for the shadow copies the user storage space association</param>
        /// <param name="errorMessage">Error message if something goes wrong</param>
        /// <returns>true if the size was properly changed, false otherwise</returns>
        [DllImport("VSSTimeTraveler.dll", CharSet = CharSet.Auto)]
        public extern static unsafe bool setVolumeDiffAreaSize(string volumeName, string diffAreaName, long newSize, out char* errorMessage);

        /// <summary>
        /// Get all the snapshots created on a volume
        /// </summary>
        /// <param name="volumeName">The name of the volume</param>
        /// <param name="snapshotInformation">Informations about the snapshot</param>
        /// <param name="size">The number of elements in the snapshotInformation array</param>
        /// <param name="errorMessage">Error message if something goes wrong</param>
        /// <returns>true if the snapshots were properly retrieved, false otherwise</returns>
        [DllImport("VSSTimeTraveler.dll", CharSet = CharSet.Auto)]
        public extern static unsafe bool getVolumeSnaphots(string volumeName, out IntPtr snapshotInformation, out uint size, out char* errorMessage);

        /// <summary>
        /// Get all the current restore points created by the system
        /// </summary>
        /// <param name="restorePoints">The restore points infromations</param>
        /// <param name="nbRestorePoints">The number of elements in the restorePoints array</param>
        /// <param name="errorMessage">Error message if something goes wrong</param>
        /// <returns>true if the restore points were properly retrieved, false otherwise</returns>
        [DllImport("VSSTimeTraveler.dll", CharSet = CharSet.Auto)]
        public extern static unsafe bool getSystemRestorePoints(out IntPtr restorePoints, out uint nbRestorePoints, out char* errorMessage);

        /// <summary>
        /// Create a shadow copy on a volume
        /// </summary>
        /// <param name="volumeName">The name of the volume</param>
        /// <param name="snapshotId">The id of the newly created snapshot</param>
        /// <param name="errorMessage">Error message if something goes wrong</param>
        /// <returns>true if the shadow copy was properly created, false otherwise</returns>
        [DllImport("VSSTimeTraveler.dll", CharSet = CharSet.Auto)]
        public extern static unsafe bool createSnapshot(string volumeName, out char* snapshotId, out char* errorMessage);

        /// <summary>
        /// Create a system restore point
        /// </summary>
        /// <param name="description">The description of the restore point</param>
        /// <param name="errorMessage">Error message if something goes wrong</param>
        /// <returns>true if the restore point was properly created, false otherwise</returns>
        [DllImport("VSSTimeTraveler.dll", CharSet = CharSet.Auto)]
        public extern static unsafe bool createRestorePoint(string description, out char* errorMessage);

        /// <summary>
        /// Delete a shadow copy
        /// </summary>
        /// <param name="snapshotId">The id of the snapshot to delete</param>
        /// <param name="nbDeletedSnapshots">The number of deleted snapshots</param>
        /// <param name="errorMessage">Error message if something goes wrong</param>
        /// <returns>true if the shadow copy was properly deleted, false otherwise</returns>
        [DllImport("VSSTimeTraveler.dll", CharSet = CharSet.Auto)]
        public extern static unsafe bool deleteSnapshot(string snapshotId, out uint nbDeletedSnapshots, out char* errorMessage);

        /// <summary>
        /// Get the list of shares on a server
        /// </summary>
        /// <param name="serverName">The name of the server</param>
        /// <param name="shares">The name of the shares</param>
        /// <param name="nbShares">The number of shares</param>
        /// <param name="errorMessage">Error message if something goes wrong</param>
        /// <returns>true if found, false otherwise</returns>
        [DllImport("VSSTimeTraveler.dll", CharSet = CharSet.Auto)]
        public extern static unsafe bool getNetShares(string serverName, out char** shares, out uint nbShares, out char* errorMessage);


        /// <summary>
        /// Delete the mount point created previously by mountPointInTime() or mountTime()
        /// </summary>
        [DllImport("VSSTimeTraveler.dll", CharSet = CharSet.Auto)]
        public extern static bool deleteMountPoint();

        /// <summary>
        ///  Call the BOTL.dll to get the system restored
        /// </summary>
        /// <param name="sequenceNumber">The sequence number of the restore point</param>
        /// <returns>false if an error occured. True otherwise</returns>
        [DllImport("BOTL.dll", CharSet = CharSet.Auto)]
        private extern static unsafe bool restoreSystem(UInt32 sequenceNumber, out char* errorMessage);

        [DllImport("VSSTimeTraveler.dll")]
        public extern static unsafe void deleteArray(ref void* pointer);

        [DllImport("VSSTimeTraveler.dll")]
        public extern static void deleteVolumeInformation(ref IntPtr pointer);

        [DllImport("VSSTimeTraveler.dll")]
        public extern static void deleteVolumeInformationArray(ref IntPtr pointer);

        [DllImport("VSSTimeTraveler.dll")]
        public extern static void deleteSnapshotInformation(ref IntPtr pointer);

        [DllImport("VSSTimeTraveler.dll")]
        public extern static void deleteSnapshotInformationArray(ref IntPtr pointer);

        [DllImport("VSSTimeTraveler.dll")]
        public extern static void deleteSystemRestorePointArray(ref IntPtr pointer, UInt32 nbRestorePoints);
        #endregion

        /// <summary>
        /// Initialize the time information component
        /// </summary>
        public static unsafe void Initialize()
        {
            // Initialization failure is reported only as a warning, and the component continues
            // without it.
            char* errorMessage = null;
            TimeConnector.initialize(out errorMessage);
            if (errorMessage != null)
            {
                // The error text is copied before its buffer is released.
                string message = InteropUtilities.buildStringFromChars(errorMessage, false);
                void* pointerAddress = errorMessage;
                TimeConnector.deleteArray(ref pointerAddress);
                ReportWarning("Initialize() failed: " + message);
            }
        }

        /// <summary>
        /// Clean the metatdata associated to snapshots
        /// </summary>
        private static void CleanSnapshotMetadata()
        {
            // Cleaning is done on a best-effort basis. Every failure is logged as a warning and
            // never reaches the caller.
            try
            {
                List<VolumeInformation> volumes;
                string errorMessage;
                if (GetVolumeInformation(out volumes, out errorMessage))
                {
                    List<WcfSnapshotInformation> snapshots;
                    foreach (VolumeInformation volume in volumes)
                    {
                        if (GetVolumeSnapshots(volume.m_driveLetter, out snapshots, out errorMessage))
                        {
                            // The cleaning is given the full snapshot list for each volume, keyed
                            // by drive letter.
                            SnapshotMetaData.Clean(volume.m_driveLetter, snapshots ?? new List<WcfSnapshotInformation>());
                        }
                        else
                        {
                            ReportWarning("Clean snapshot metadata failed: cannot get snapshots for volume " + volume.m_driveLetter);
                        }
                    }
                }
                else
                {
                    ReportWarning("Clean snapshot metadata failed: cannot get volumes");
                }
            }
            catch (Exception e)
            {
                ReportWarning("Clean snapshot metadata failed: " + e.Message);
            }
        }

        /// <summary>
        /// Get the number of versions available on the drive volume 
        /// </summary>
        /// <param name="drive">The drive on which we want to count the number of versions available</param>
        /// <returns>The number of versions</returns>
        public static int GetNumberOfPointsInTime(string drive)
        {
            // This returns 0 when the native call throws, so a count of 0 can also mean the call
            // failed.
            int nbVersions = 0;
            try
            {
                nbVersions = TimeConnector.getNumberOfVersions(drive);
            }
            catch (Exception e)
            {
                ReportError("GetNumberOfPointsInTime() failed: " + e.ToString());
            }
            return nbVersions;
        }

        /// <summary>
        /// Get the points in time available on the drive (in milliseconds from 01/01/1970
        /// </summary>
        /// <param name="drive">The drive on which we want to get the points in time available</param>
        /// <param name="pointsInTime">Sorted array that contains all the point in time available</param>
        /// <param name="errorMessage">Error message if something goes wrong</param>
        /// <returns>true if succeeded, false otherwise</returns>
        unsafe public static bool GetPointsInTime(string drive, ref System.Collections.ArrayList pointsInTime, out string errorMessage)
        {
            errorMessage = null;
            int size = 0;

            // A null drive is rejected before any native call, and errorMessage is set for the
            // caller.
            if (drive == null)
            {
                errorMessage = "Drive must be provided";
                return false;
            }

            // The caller's list is reused and cleared, or created when null, so any earlier
            // contents never appear in the result.
            if (pointsInTime == null)
            {
                pointsInTime = new System.Collections.ArrayList();
            }
            else
            {
                pointsInTime.Clear();
            }

            bool result = false;
            long* pointsInTimePointer = null;
            char* errorPointer = null;

            try
            {
                result = TimeConnector.getPointsInTime(drive, out pointsInTimePointer, out size, out errorPointer);
            }
            catch (Exception e)
            {
                ReportError("GetPointsInTime() failed: " + e.ToString());            
            }

            // An exception from the native call leaves result false, so only the error buffer is
            // examined in that case.
            if (result)
            {

                if (pointsInTimePointer != null)
                {
                    //give the information to the vector
                    for (int i = 0; i < size; ++i)
                    {
                        // Each native value is read as a FILETIME and converted to local time.
                        DateTime pointInTime = DateTime.FromFileTime(pointsInTimePointer[i]);
                        pointsInTime.Add(pointInTime);
                    }
                }

                //Delete the array of the points in time
                void* pointerAddress = pointsInTimePointer;
                // The native array is released even when it is null, on the success path.
                TimeConnector.deleteArray(ref pointerAddress);
            }
            else
            {
                if (errorPointer != null)
                {
                    //Get the string of the error
                    errorMessage = InteropUtilities.buildStringFromChars(errorPointer, false);

                    //Delete the array of the error message
                    void* pointerAddress = errorPointer;
                    TimeConnector.deleteArray(ref pointerAddress);
                }
            }
            return result;
        }

        /// <summary>
        /// Mount the point in time which correspond to the pointInTimeIndex
        /// </summary>
        /// <param name="drive">The drive</param>
        /// <param name="pointInTimeIndex">The index of the point in time that we want to mount</param>
        /// <param name="mountPoint">The folder mount point where we mount the point in time</param>
        /// <param name="errorMessage">Error message if something goes wrong</param>
        /// <returns>true if the mount point is created properly, false otherwise</returns>
        unsafe public static bool MountPointInTime(string drive, int pointInTimeIndex, out string mountPoint, out string errorMessage)
        {
            mountPoint = null;
            errorMessage = null;

            char* mountPointPointer = null;
            char* errorPointer = null;

            int bufferSize = 0; //The size of the buffer shouldn't exceed MAX_PATH
            try
            {
                // On success the mount path is returned in mountPointPointer. On failure the error
                // text comes back in errorPointer, and that buffer must be freed here.
                if (!TimeConnector.mountPointInTime(drive, pointInTimeIndex, out mountPointPointer, out bufferSize, out errorPointer))
                {
                    if (errorPointer != null)
                    {
                        //Get the string of the error
                        errorMessage = InteropUtilities.buildStringFromChars(errorPointer, false);
                        void* pointerAddress = errorPointer;
                        TimeConnector.deleteArray(ref pointerAddress);
                    }
                    return false;
                }
            }
            catch (Exception e)
            {
                ReportError("MountPointInTime() failed: " + e.ToString());
                return false;
            }
           
            // to string:
            mountPoint = InteropUtilities.buildStringFromChars(mountPointPointer, false);


            //Delete the array of the mount point
            void* toDelete = mountPointPointer;
            TimeConnector.deleteArray(ref toDelete);

            return true;
        }


        /// <summary>
        /// Mount the point in time which correspond to the timestamp
        /// </summary>
        /// <param name="drive">The drive</param>
        /// <param name="timestamp">The time that we want to mount</param>
        /// <param name="mountPoint">The folder mount point where we mount the point in time</param>
        /// <param name="errorMessage">Error message if something goes wrong</param>
        /// <returns>true if the mount point is created properly, false otherwise</returns>
        unsafe public static bool MountTime(string drive, long timestamp, out string mountPoint, out string errorMessage)
        {
            mountPoint = null;
            errorMessage = null;

            char* mountPointPointer = null;
            char* errorPointer = null;

            int bufferSize = 0; //The size of the buffer shouldn't exceed MAX_PATH
            try
            {
                // This has the same contract as mountPointInTime: the path is returned on success,
                // and an error buffer that must be freed is returned on failure.
                if (!TimeConnector.mountTime(drive, timestamp, out mountPointPointer, out bufferSize, out errorPointer))
                {
                    if (errorPointer != null)
                    {
                        //Get the string of the error
                        errorMessage = InteropUtilities.buildStringFromChars(errorPointer, false);
                        void* pointerAddress = errorPointer;
                        TimeConnector.deleteArray(ref pointerAddress);
                    }
                    return false;
                }
            }
            catch (Exception e)
            {
                ReportError("MountTime() failed: " + e.ToString());
                return false;
            }
           
            // to string:
            mountPoint = InteropUtilities.buildStringFromChars(mountPointPointer, false);


            //Delete the array of the mount point
            void* toDelete = mountPointPointer;
            TimeConnector.deleteArray(ref toDelete);

            return true;
        }

        /// <summary>
        /// Return the mount point
        /// </summary>
        /// <returns>The current mount point</returns>
        unsafe public static string GetMountPoint()
        {

            char* mountPointPointer = null;

            int bufferSize;
            try
            {
                // A false return from the native call is logged as a timeout, and null is returned
                // to the caller.
                if (!TimeConnector.getMountPoint(out mountPointPointer, out bufferSize))
                {
                    ReportError("GetMountPoint() failed: operation timeout");
                    return null;
                }
            }
            catch (Exception e)
            {
                ReportError("GetMountPoint() failed: " + e.ToString());
                return null;
            }
            string mountPoint = InteropUtilities.buildStringFromChars(mountPointPointer, false);

            //Delete the array of the mount point
            void* pointerAddress = mountPointPointer;
            TimeConnector.deleteArray(ref pointerAddress);

            return mountPoint;
        }




        /// <summary>
        /// Get informations about the drive volume
        /// </summary>
        /// <param name="volumeInformation">The informations about the volume</param>
        /// <param name="errorMessage">Error message if something goes wrong</param>
        /// <returns>true if the information were properly given, false otherwise</returns>
        unsafe public static bool GetVolumeInformation(out List<VolumeInformation> volumeInformation, out string errorMessage)
        {
            errorMessage = null;
            volumeInformation = null;
            int nbVolumes = 0;

            IntPtr volumeArray = IntPtr.Zero;
            try
            {
                char* errorPointer = null;
                bool result = TimeConnector.getVolumeInformation(out volumeArray, out nbVolumes, out errorPointer);

                // The error text is logged even when the call reports success, since a buffer may
                // be returned in either case.
                if (errorPointer != null)
                {
                    //Get the string of the error
                    errorMessage = InteropUtilities.buildStringFromChars(errorPointer, false);

                    //Delete the array of the error message
                    void* pointerAddress = errorPointer;
                    TimeConnector.deleteArray(ref pointerAddress);

                    ReportError("GetVolumeInformation() failed: " + errorMessage);
                }

                // On failure any partially returned array is freed, and volumeInformation stays
                // null.
                if (!result)
                {
                    //Delete the array of the volume information
                    if (volumeArray != IntPtr.Zero)
                    {
                        TimeConnector.deleteVolumeInformationArray(ref volumeArray);
                    }
                    return false;
                }

                volumeInformation = new List<VolumeInformation>();
                //Use the marshalling class to get informations
                IntPtr elementPointer = volumeArray;
                for (int i = 0; i < nbVolumes; ++i)
                {
                    VolumeInformation info = (VolumeInformation)Marshal.PtrToStructure(elementPointer, typeof(VolumeInformation));
                    volumeInformation.Add(info);
                    // Each element is copied into managed memory first, and only then are its
                    // native members released through deleteVolumeInformation. The outer array is
                    // still needed after this and is freed once the loop ends.
                    TimeConnector.deleteVolumeInformation(ref elementPointer);
                    // This steps to the next element by the marshalled size of the struct. For
                    // example, with a struct size of 40 and a base of 0x1000, the elements are
                    // read at 0x1000, 0x1028, 0x1050 and so on. The managed layout of
                    // VolumeInformation must therefore match the native element exactly.
                    elementPointer = (IntPtr)((long)elementPointer + Marshal.SizeOf(info));
                }

                //Delete the array of the volume information
                TimeConnector.deleteVolumeInformationArray(ref volumeArray);
                // A successful read also refreshes the cache that GetDriveForVolume uses.
                m_volumes = volumeInformation;
            }
            catch (Exception e)
            {
                //Delete the array of the volume information
                if (volumeArray != IntPtr.Zero)
                {
                    TimeConnector.deleteVolumeInformationArray(ref volumeArray);
                }
                ReportError("GetVolumeInformation() failed: " + e.ToString());
                return false;
            }

            return true;
        }

         /// <summary>
        /// Set the maximum size of a shadow copy area
        /// </summary>
        /// <param name="volumeName">The name of the volume</param>
        /// <param name="diffAreaName">The location of the shadow copy storage</param>
        /// <param name="newSize">The amount of storage to be allocated for the shadow copies the user storage space association</param>
        /// <param name="errorMessage">Error message if something goes wrong</param>
        /// <returns>true if the size was properly changed, false otherwise</returns>
        unsafe public static bool SetVolumeDiffAreaSize(string volumeName, string diffAreaName, long newSize, out string errorMessage)
        {
            errorMessage = null;
            bool result = false;
            char* errorPointer = null;
            try
            {
                result = TimeConnector.setVolumeDiffAreaSize(volumeName, diffAreaName, newSize, out errorPointer);
                // Any returned error text is logged, but the native result is what decides the
                // return value.
                if (errorPointer != null)
                {
                    //Get the string of the error
                    errorMessage = InteropUtilities.buildStringFromChars(errorPointer, false);

                    //Delete the array of the error message
                    void* pointerAddress = errorPointer;
                    TimeConnector.deleteArray(ref pointerAddress);

                    ReportError("SetVolumeDiffArea() failed: " + errorMessage);
                }
            }
            catch (Exception e)
            {
                ReportError("SetVolumeDiffArea() failed: " + e.ToString());
                return false;
            }

            return result;
        }

        /// <summary>
        /// Get all the snpashots created on a volumes
        /// </summary>
        /// <param name="volumeName">The name of the volume</param>
        /// <param name="snapshotInformation">Informations about the snapshot</param>
        /// <param name="errorMessage">Error message if something goes wrong</param>
        /// <returns>true if the snapshots were properly retrieved, false otherwise</returns>
        unsafe public static bool GetVolumeSnapshots(string volumeName, out List<WcfSnapshotInformation> snapshotInformation, out string errorMessage)
        {
            Recorder.LogMessage(Recorder.Severity.Info, "Entering TimeConnector.GetVolumeSnapshots");

            // The flag is set before the cleaning runs. CleanSnapshotMetadata calls
            // GetVolumeSnapshots itself, so setting the flag first stops that call from recursing,
            // and the cleaning happens at most once per process even if it fails.
            if (!m_isMetaDataCleaned)
            {
                m_isMetaDataCleaned = true;
                CleanSnapshotMetadata();
            }

            errorMessage = null;
            snapshotInformation = null;
            UInt32 size = 0;
            IntPtr snapshots = System.IntPtr.Zero;
            try
            {
                char* errorPointer = null;
                Recorder.LogMessage(Recorder.Severity.Info, "Volume name " + volumeName);
                bool result = TimeConnector.getVolumeSnaphots(volumeName, out snapshots, out size, out errorPointer);

                if (errorPointer != null)
                {
                    //Get the string of the error
                    errorMessage = InteropUtilities.buildStringFromChars(errorPointer, false);

                    //Delete the array of the error message
                    void* pointerAddress = errorPointer;
                    TimeConnector.deleteArray(ref pointerAddress);

                    ReportError("GetVolumeSnapshots() failed: " + errorMessage);
                }
                Recorder.LogMessage(Recorder.Severity.Info, "C++ nb snapshots is " + size);
                // The error text has already been read and freed above, so returning here does not
                // leak it.
                if (!result)
                {
                    return false;
                }

                // When the native call succeeds but reports no snapshots, the method returns true
                // with snapshotInformation left null, so callers must treat null as an empty list.
                if (size != 0 && snapshots != System.IntPtr.Zero)
                {
                    snapshotInformation = new List<WcfSnapshotInformation>();
                    //Use the marshalling class to get informations
                    IntPtr elementPointer = snapshots;
                    for (UInt32 i = 0; i < size; ++i)
                    {
                        WcfSnapshotInformation info = (WcfSnapshotInformation)Marshal.PtrToStructure(elementPointer, typeof(WcfSnapshotInformation));
                        SnapshotMetaData.MetaData metaData;
                        // Metadata recorded by this component when it created a snapshot takes
                        // precedence. The system-restore-point match is only tried when none is
                        // stored for this drive and snapshot id.
                        if (SnapshotMetaData.GetMetaData(GetDriveForVolume(volumeName), info.m_snapshotId, out metaData))
                        {
                            info.m_triggerType = metaData.m_trigger;
                            info.m_rule = metaData.m_rule;
                        }
                        else if (GetMetaDataForSystemRestorePoint(info, out metaData))
                        {
                            info.m_triggerType = metaData.m_trigger;
                            info.m_rule = metaData.m_rule;
                            info.m_sequenceNumber = metaData.m_sequenceNumber;
                        }
                        snapshotInformation.Add(info);
                        TimeConnector.deleteSnapshotInformation(ref elementPointer);
                        // This uses the same stride rule as the volume loop.
                        // WcfSnapshotInformation's marshalled size must equal the native element
                        // size, or every element after the first will be read at the wrong offset.
                        elementPointer = (IntPtr)((long)elementPointer + Marshal.SizeOf(info));
                    }
                    //Delete the array of the snapshot information
                    TimeConnector.deleteSnapshotInformationArray(ref snapshots);
                }
            }
            catch (Exception e)
            {
                ReportError("GetVolumeSnaphots() failed: " + e.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// Get the metadata information from a system restore point
        /// </summary>
        /// <param name="snapInfo">The snapshot information</param>
        /// <param name="metaData">The metadata information</param>
        /// <returns>true if successful. False otherwise</returns>
        private static bool GetMetaDataForSystemRestorePoint(WcfSnapshotInformation snapInfo, out SnapshotMetaData.MetaData metaData)
        {
            metaData = new SnapshotMetaData.MetaData();
            // Only snapshots carrying the Auto_Recover attribute are matched against system
            // restore points. All others get no metadata from this path.
            if (snapInfo.m_attributes.Contains("Auto_Recover"))
            {
                if (m_restorePoints == null)
                {
                    GetSystemRestorePoints();
                }
                if (m_restorePoints != null)
                {
                    if (!GetMetaData(snapInfo, ref metaData))
                    {
                        // Retrieve the system restore points latest version
                        if (DateTime.Now - m_lastRestorePointsUpdate > new TimeSpan(0, 1, 0))
                        {
                            GetSystemRestorePoints(); 
                            if (m_restorePoints != null)
                            {
                                return GetMetaData(snapInfo, ref metaData);
                            }
                        }
                    }
                    else
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Get the metadata information from a system restore point
        /// </summary>
        /// <param name="snapInfo">The snapshot information</param>
        /// <param name="metaData">The metadata information</param>
        /// <returns>true if successful. False otherwise</returns>
        private static bool GetMetaData(WcfSnapshotInformation snapInfo, ref SnapshotMetaData.MetaData metaData)
        {
            foreach (SystemRestorePoint restorePoint in m_restorePoints)
            {
                // Both times are read as FILETIME values in UTC, so the comparison is not affected
                // by the local time zone.
                DateTime systemRestoreTime = DateTime.FromFileTimeUtc(restorePoint.m_creationTime);
                DateTime snapshotTime = DateTime.FromFileTimeUtc(snapInfo.m_time);
                // A restore point is taken to belong to a snapshot when their creation times are
                // less than one minute apart. The first point in list order that matches wins.
                if (IsWithinTolerance(systemRestoreTime, snapshotTime, new TimeSpan(0, 1, 0)))
                {
                    metaData.m_trigger = WcfSnapshotInformation.TriggerType.SystemEvent; 
                    metaData.m_rule = restorePoint.m_description;
                    metaData.m_sequenceNumber = restorePoint.m_sequenceNumber;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns true if two date-times are less than a tolerance apart
        /// </summary>
        /// <param name="t1">Time 1</param>
        /// <param name="t2">Time 2</param>
        /// <param name="tolerance">the tolerance </param>
        /// <returns>true if less than tolerance</returns>
        private static bool IsWithinTolerance(DateTime t1, DateTime t2, TimeSpan tolerance)
        {
            TimeSpan diff;
            if (t1 < t2)
            {
                diff = t2 - t1;
            }
            else
            {
                diff = t1 - t2;
            }
            // The comparison is strict: a difference of exactly the tolerance is not a match.
            return diff < tolerance;
        }

        /// <summary>
        /// Get all the system restore points from the machine
        /// </summary>
        /// <returns>true if successful, false otherwise</returns>
        unsafe private static bool GetSystemRestorePoints()
        {
            Recorder.LogMessage(Recorder.Severity.Info, "Get the system restore points from the system");

            // This is a named Mutex, so it serialises access across every process that opens the
            // same name. It is also reentrant on the same thread, which lets GetDriveForVolume
            // call GetVolumeInformation while holding it.
            m_mutex.WaitOne();
            // The timestamp is updated before the call, so a failed fetch also starts the
            // one-minute wait before the next refresh.
            m_lastRestorePointsUpdate = DateTime.Now;
            IntPtr restorePoints = IntPtr.Zero;
            UInt32 nbRestorePoints = 0;
            char* errorPointer = null;

            try
            {
                bool result = TimeConnector.getSystemRestorePoints(out restorePoints, out nbRestorePoints, out errorPointer);
                if (result)
                {
                    // The cached list is replaced only on success. If the fetch fails, the
                    // previous list remains in use.
                    m_restorePoints = new List<SystemRestorePoint>();
                    //Use the marshalling class to get informations
                    IntPtr elementPointer = restorePoints;
                    for (UInt32 i = 0; i < nbRestorePoints; ++i)
                    {
                        SystemRestorePoint info = (SystemRestorePoint)Marshal.PtrToStructure(elementPointer, typeof(SystemRestorePoint));
                        m_restorePoints.Add(info);
                        elementPointer = (IntPtr)((long)elementPointer + Marshal.SizeOf(info));
                    }

                    return true;
                }
                else if (errorPointer != null)
                {
                    //Get the string of the error
                    string error = InteropUtilities.buildStringFromChars(errorPointer, false);
                    ReportError("GetSystemRestorePoints() failed: " + error);
                }
            }
            catch (Exception e)
            {
                ReportError("GetSystemRestorePoints() failed: " + e.ToString());
                return false;
            }
            finally
            {
                // The finally block runs on every path, including the early returns inside the
                // try. The mutex is therefore always released, and the native array and error
                // buffer are freed after the elements have been copied.
                m_mutex.ReleaseMutex();
                if (restorePoints != System.IntPtr.Zero)
                {
                    // The count is passed along so that the native side can free each element's
                    // members together with the array.
                    TimeConnector.deleteSystemRestorePointArray(ref restorePoints, nbRestorePoints);
                }

                //Delete the array of the error message
                if (errorPointer != null)
                {
                    void* pointerAddress = errorPointer;
                    TimeConnector.deleteArray(ref pointerAddress);
                }
            }
            return false;
        }

        /// <summary>
        ///Create a shadow copy on a volume
        /// </summary>
        /// <param name="volumeName">The name of the volume</param>
        /// <param name="trigger">The trigger type</param>
        /// <param name="rule">The rule that triggered the snapshot</param>
        /// <param name="snapshotId">The id of the newly created snapshot</param>
        /// <param name="errorMessage">Error message if something goes wrong</param>
        /// <returns>true if the shadow copy was properly created, false otherwise</returns>
        public static bool CreateSnapshot(string volumeName, WcfSnapshotInformation.TriggerType trigger, string rule, out string snapshotId, out string errorMessage)
        {
            // Metadata is stored only when the snapshot was created, so failed attempts leave
            // nothing behind.
            bool success = CreateSnapshot(volumeName, out snapshotId, out errorMessage);
            if (success)
            {
                SnapshotMetaData.MetaData metaData;
                metaData.m_trigger = trigger;
                metaData.m_rule = rule;
                // A sequence number of 0 marks the snapshot as created by this component rather
                // than by a system restore point.
                metaData.m_sequenceNumber = 0;
                SnapshotMetaData.AddMetaData(GetDriveForVolume(volumeName), snapshotId, metaData);
            }
            return success;
        }

        /// <summary>
        ///Create a shadow copy on a volume
        /// </summary>
        /// <param name="volumeName">The name of the volume</param>
        /// <param name="snapshotId">The id of the newly created snapshot</param>
        /// <param name="errorMessage">Error message if something goes wrong</param>
        /// <returns>true if the shadow copy was properly created, false otherwise</returns>
        unsafe public static bool CreateSnapshot(string volumeName, out string snapshotId, out string errorMessage)
        {
            // When the native call succeeds without an id, snapshotId stays an empty string rather
            // than null.
            snapshotId = "";
            errorMessage = null;
            char* errorPointer = null;
            try
            {
                char* snapshotIdPointer;

                if (!TimeConnector.createSnapshot(volumeName, out snapshotIdPointer, out errorPointer))
                {
                    if (errorPointer != null)
                    {
                        //Get the string of the error
                        errorMessage = InteropUtilities.buildStringFromChars(errorPointer, false);

                        //Delete the array of the error message
                        void* pointerAddress = errorPointer;
                        TimeConnector.deleteArray(ref pointerAddress);
                    }
                    return false;
                }
                // The id buffer is copied and freed only when the native side returned one.
                if (snapshotIdPointer != null)
                {
                    snapshotId = InteropUtilities.buildStringFromChars(snapshotIdPointer, false);

                    //Delete the array of the snapshot id
                    void* pointerAddress = snapshotIdPointer;
                    TimeConnector.deleteArray(ref pointerAddress);
                }
            }
            catch (Exception e)
            {
                ReportError("CreateSnapshot() failed: " + e.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// Create a system restore point
        /// </summary>
        /// <param name="description">The description of the restore point</param>
        /// <param name="errorMessage">Error message if something goes wrong</param>
        /// <returns>true if the restore point was properly created, false otherwise</returns>
        unsafe public static bool CreateRestorePoint(string description, ref string errorMessage)
        {
            // errorMessage is passed by ref and reset here, so whatever value the caller supplied
            // is discarded.
            errorMessage = null;
            char* errorPointer = null;
            try
            {
                if (!TimeConnector.createRestorePoint(description, out errorPointer))
                {
                    if (errorPointer != null)
                    {
                        //Get the string of the error
                        errorMessage = InteropUtilities.buildStringFromChars(errorPointer, false);

                        //Delete the array of the error message
                        void* pointerAddress = errorPointer;
                        TimeConnector.deleteArray(ref pointerAddress);
                    }
                    return false;
                }
            }
            catch (Exception e)
            {
                ReportError("CreateRestorePoint() failed: " + e.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// Delete a shadow copy
        /// </summary>
        /// <param name="snapshotId">The id of the snapshot to delete</param>
        /// <param name="nbDeletedSnapshots">The number of deleted snapshots</param>
        /// <param name="errorMessage">Error message if something goes wrong</param>
        /// <returns>true if the shadow copy was properly deleted, false otherwise</returns>
        unsafe public static bool DeleteSnapshot(string snapshotId, out uint nbDeletedSnapshots, out string errorMessage)
        {
            errorMessage = null;
            nbDeletedSnapshots = 0;
            char* errorPointer = null;
            try
            {
                // nbDeletedSnapshots holds whatever the native call wrote, even when it reports
                // failure.
                if (!TimeConnector.deleteSnapshot(snapshotId, out nbDeletedSnapshots, out errorPointer))
                {
                    if (errorPointer != null)
                    {
                        //Get the string of the error
                        errorMessage = InteropUtilities.buildStringFromChars(errorPointer, false);

                        //Delete the array of the error message
                        void* pointerAddress = errorPointer;
                        TimeConnector.deleteArray(ref pointerAddress);
                    }
                    return false;
                }
            }
            catch (Exception e)
            {
                ReportError("DeleteSnapshot() failed: " + e.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// Get the list of shares on a server
        /// </summary>
        /// <param name="serverName">The name of the server</param>
        /// <param name="shares">The name of the shares</param>
        /// <param name="errorMessage">Error message if something goes wrong</param>
        /// <returns>true if found, false otherwise</returns>
        public static bool GetNetShares(string serverName, out ArrayList shares, out string errorMessage)
        {
            errorMessage = null;
            shares = null;
            m_mutex.WaitOne();
            try
            {
                // The share list of the last server asked is cached for the life of the process.
                // Later calls for that server return the same list object, a call for another
                // server fetches its list, and a failed fetch leaves the cache empty so the next
                // call tries again.
                if (m_shares == null || m_sharesServer != serverName)
                {
                    if (!DoGetNetShares(serverName, out m_shares, out errorMessage))
                    {
                        return false;
                    }
                    m_sharesServer = serverName;
                }
                shares = m_shares;
            }
            finally
            {
                m_mutex.ReleaseMutex();
            }
            return true;
        }

        /// <summary>
        /// Get the list of shares on a server
        /// </summary>
        /// <param name="serverName">The name of the server</param>
        /// <param name="shares">The name of the shares</param>
        /// <param name="errorMessage">Error message if something goes wrong</param>
        /// <returns>true if found, false otherwise</returns>
        unsafe public static bool DoGetNetShares(string serverName, out ArrayList shares, out string errorMessage)
        {
            errorMessage = null;
            shares = null;
            char* errorPointer = null;
            char** dataPointer = null;
            UInt32 size = 0;
            try
            {
                if (!TimeConnector.getNetShares(serverName, out dataPointer, out size, out errorPointer))
                {
                    if (errorPointer != null)
                    {
                        //Get the string of the error
                        errorMessage = InteropUtilities.buildStringFromChars(errorPointer, false);

                        //Delete the array of the error message
                        void* pointerAddress = errorPointer;
                        TimeConnector.deleteArray(ref pointerAddress);
                    }
                    return false;
                }
                shares = new ArrayList();
                // Each share occupies two consecutive native strings, the name and then the
                // description. The loop therefore covers size * 2 slots and advances i once more
                // inside the body. For example, with size 3 there are 6 pointers, read as pairs
                // (0,1), (2,3) and (4,5) over 3 passes. The shares list keeps that order, so even
                // indexes hold names and odd indexes hold descriptions.
                for (UInt32 i = 0; i < size * 2; ++i)
                {
                    // Each string is copied into managed memory before its native buffer is
                    // released, because the pointer cannot be read once deleteArray has been
                    // called on it.
                    string shareName = InteropUtilities.buildStringFromChars(dataPointer[i], false);

                    //Delete the array of the share name
                    void* pointerAddress = dataPointer[i++];
                    TimeConnector.deleteArray(ref pointerAddress);

                    string shareDescription = InteropUtilities.buildStringFromChars(dataPointer[i], false);

                    //Delete the array of the share description
                    pointerAddress = dataPointer[i];
                    TimeConnector.deleteArray(ref pointerAddress);

                    shares.Add(shareName);
                    shares.Add(shareDescription);
                }

                //Delete the array of the shares
                void* sharesArrayAddress = dataPointer;
                TimeConnector.deleteArray(ref sharesArrayAddress);

            }
            catch (Exception e)
            {
                ReportError("GetNetShares() failed: " + e.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// Delete the mount point created previously by mountPointInTime() or mountTime()
        /// </summary>
        public static void DeleteMountPoint()
        {
            try
            {
                // A false return from the native call is logged as a timeout and is not reported
                // to the caller.
                if (!TimeConnector.deleteMountPoint())
                {
                    ReportError("DeleteMountPoint() failed: operation timeout");
                }
            }
            catch (Exception e)
            {
                ReportError("DeleteMountPoint() failed: " + e.ToString());
            }
        }

        /// <summary>
        /// Get the drive for a given volume name
        /// </summary>
        /// <param name="volumeName">The vollume name</param>
        /// <returns>The drive name</returns>
        private static string GetDriveForVolume(string volumeName)
        {
            string drive = "";
            // Names that start with the \\?\ prefix are resolved through the cached volume list,
            // which is loaded on first use. Any other name contributes only its first letter, so
            // "C:\" yields "C". An empty or unmatched name yields an empty string.
            if (volumeName.StartsWith("\\\\?\\"))
            {
                m_mutex.WaitOne();
                try
                {
                    if (m_volumes == null)
                    {
                        string errorMessage;
                        // A failed load leaves m_volumes null, so the next call with a prefixed
                        // name tries again.
                        GetVolumeInformation(out m_volumes, out errorMessage);
                    }
                    if (m_volumes != null)
                    {
                        foreach (VolumeInformation info in m_volumes)
                        {
                            if (info.m_name == volumeName)
                            {
                                drive = info.m_driveLetter;
                                break;
                            }
                        }
                    }
                }
                finally
                {
                    m_mutex.ReleaseMutex();
                }
            }
            else if (volumeName.Length > 0 && Char.IsLetter(volumeName[0]))
            {
                drive += volumeName[0];
            }
            return drive;

        }

        /// <summary>
        /// Calls the BOTL.dll to restore the system
        /// </summary>
        /// <param name="sequenceNumber">The sequence number of the system restorepoint</param>
        /// <param name="errorMessage">The errormessage if something goes wrong</param>
        /// <returns>False if an error occured. True otherwise</returns>
        public unsafe static bool RestoreSystem(uint sequenceNumber, ref string errorMessage)
        {
            char* errorPointer = null;
            
            if (!restoreSystem(sequenceNumber, out errorPointer))
            {
                // The resource text is only a fallback. A native error message, when one is
                // returned, replaces it.
                errorMessage = s_resources.GetString("RestoreSystemFailed");
                if (errorPointer != null)
                {
                    //Get the string of the error
                    errorMessage = InteropUtilities.buildStringFromChars(errorPointer, false);

                    //Delete the array of the error message
                    void* pointerAddress = errorPointer;
                    TimeConnector.deleteArray(ref pointerAddress);
                }
                // Failure is reported by throwing, so callers never receive false from this
                // method. The exception message is the same text that is placed in errorMessage.
                throw new Exception(errorMessage);
            }
            return true;
        }

        private static void ReportError(string message)
        {
            Report(Recorder.Severity.Error, message);
        }

        private static void ReportWarning(string message)
        {
            Report(Recorder.Severity.Warning, message);
        }

        private static void Report(Recorder.Severity severity, string message)
        {
            // Any severity not listed in the switch is written to the event log as an error.
            EventLogEntryType entryType = EventLogEntryType.Error; 
            switch (severity)
            {
                case Recorder.Severity.Error:
                case Recorder.Severity.Critical:
                    entryType = EventLogEntryType.Error;
                    break;
                case Recorder.Severity.Info:
                    entryType = EventLogEntryType.Information;
                    break;
                case Recorder.Severity.Warning:
                    entryType = EventLogEntryType.Warning;
                    break;
            }
            // This writes under the "TimeInformationService" event source and also sends the same
            // message to Recorder.
            EventLog.WriteEntry("TimeInformationService", message, entryType);
            Recorder.LogMessage(severity, message);
        }

        /// <summary>
        /// m_volumes, m_restorePoints and m_shares are caches shared by every caller in the
        /// process. They are filled on first use and guarded by m_mutex only where that mutex is
        /// taken. m_shares holds the shares of the server m_sharesServer.
        /// </summary>
        private static List<VolumeInformation> m_volumes = null;
        private static List<SystemRestorePoint> m_restorePoints = null;
        private static ArrayList m_shares = null;
        private static string m_sharesServer = null;
        private static DateTime m_lastRestorePointsUpdate = DateTime.MinValue;
        /// <summary>
        /// The mutex is created without initial ownership. Because it is named, other processes
        /// that open "TimeConnector" share it.
        /// </summary>
        private static readonly Mutex m_mutex = new Mutex(false, "TimeConnector");
        private static bool m_isMetaDataCleaned = false;
        //To get the exception resources
        private static readonly ResourceManager s_resources = new ResourceManager("TimeInformation.Properties.Resources", Assembly.GetExecutingAssembly());
    }
}
