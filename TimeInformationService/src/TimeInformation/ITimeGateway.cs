/*
 * Declares the WCF service contract that clients use to list and mount a drive's points in time,
 * manage volume snapshots, schedules and diff area sizes, handle activation and product keys, and
 * suspend or resume versioning. Most operations return a bool for success. Their data and any
 * failure text come back through ref or out parameters.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.ServiceModel;
using ZenbeRix;

namespace TimeInformation
{
    /// <summary>
    /// Every method below carries OperationContract, so each one is exposed to callers. A method
    /// added without that attribute would not be reachable through the service.
    /// </summary>
    [ServiceContract]
    public interface ITimeGateway
    {
        [OperationContract]
        string GetMountPoint();

        /// <summary>
        /// WCF sends ref arguments to the service and returns them, so the caller's list and error
        /// string are replaced with the service's values.
        /// </summary>
        [OperationContract]
        bool GetPointsInTime(string drive, ref ArrayList pointsInTime, ref string errorMessage);

        [OperationContract]
        int GetNumberOfPointsInTime(string drive);

        /// <summary>
        /// Selects a point by index, while MountTime selects one by a 64-bit timestamp; both give
        /// back the mount path through mountPoint.
        /// </summary>
        [OperationContract]
        bool MountPointInTime(string drive, int pointInTimeIndex, ref string mountPoint, ref string errorMessage);

        [OperationContract]
        bool MountTime(string drive, Int64 timestamp, ref string mountPoint, ref string errorMessage);

        [OperationContract]
        bool GetVolumeInformation(ref List<VolumeInformation> volumeInformation, ref string errorMessage);

        [OperationContract]
        bool SetVolumeDiffAreaSize(string volumeName, string diffAreaName, long newSize, ref string errorMessage);

        [OperationContract]
        bool GetVolumeSnapshots(string volumeName, ref List<WcfSnapshotInformation> snapshotInformation, ref string errorMessage);

        [OperationContract]
        bool CreateSnapshot(string volumeName, ref string errorMessage);

        [OperationContract]
        bool CreateSnapshotWithMeta(string volumeName, WcfSnapshotInformation.TriggerType triggerType, string rule, ref string errorMessage);

        [OperationContract]
        bool CreateRestorePoint(string description, ref string errorMessage);

        [OperationContract]
        bool DeleteSnapshot(string snapshotId, ref uint nbDeletedSnapshots, ref string errorMessage);

        [OperationContract]
        bool GetActivationState(ref ActivationState state, ref DateTime expirationTime, ref string errorMessage);

        [OperationContract]
        bool GetLocalActivationState(ref ActivationState state, ref DateTime expirationTime, ref string errorMessage);

        [OperationContract]
        bool Activate(string email, string productKey, ref string errorMessage);

        [OperationContract]
        bool Deactivate(string email, string productKey, ref string errorMessage);

        [OperationContract]
        bool GetProductKey(ref string productKey, ref string errorMessage);

        [OperationContract]
        bool GetEmailAddress(ref string emailAddress, ref string errorMessage);

        [OperationContract]
        bool GetNetShares(string serverName, ref ArrayList shares, ref string errorMessage);

        /// <summary>
        /// The schedule is an out parameter, so the caller passes nothing in; AddVolumeSchedule
        /// takes it by ref instead.
        /// </summary>
        [OperationContract]
        bool GetVolumeSchedule(string volumeName, out VolumeSchedule volumeSchedule, ref string errorMessage);

        [OperationContract]
        bool RemoveVolumeSchedule(string scheduleName, ref string errorMessage);

        [OperationContract]
        bool AddVolumeSchedule(string volumeName, ref VolumeSchedule volumeSchedule, ref string errorMessage);

        /// <summary>
        /// Takes no drive and returns nothing, so a failure is not reported to the caller.
        /// </summary>
        [OperationContract]
        void DeleteMountPoint();

        /// <summary>
        /// Has no error string; results come back as an out map sorted by DateTime with UInt64
        /// values.
        /// </summary>
        [OperationContract]
        bool GetSnapshotStatistics(string drive, string snapshotId, out SortedList<DateTime, UInt64> statistics);

        /// <summary>
        /// Versioning info is read out here as a MemoryStream and passed back in by
        /// SetVersioningInfo.
        /// </summary>
        [OperationContract]
        void GetVersioningInfo(out MemoryStream stream);

        [OperationContract]
        bool SetVersioningInfo(MemoryStream stream, ref string errorMessage);

        [OperationContract]
        bool RestoreSystem(uint sequenceNumber, ref string errorMessage);

        [OperationContract]
        void SuspendVersioning(string drive);

        [OperationContract]
        void ResumeVersioning(string drive);
    }
}
