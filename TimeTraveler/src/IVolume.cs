/*
 * Declares the operations on one volume: GetVolumeInformation and GetVolumeSchedule hand back data
 * through out parameters, and Next, Previous and Refresh take no arguments. Other actions are
 * passed in as operation objects, and seven have a Gateway-suffixed counterpart that takes the
 * same operation type.
 */
using TimeInformation;

namespace TimeTraveler
{
    public interface IVolume
    {
        bool GetVolumeInformation(out VolumeInformation volumeInformation);
        string GetDriveLetter();
        void Next();
        void Previous();
        void Refresh();
        void SetMaxDiffArea(SetMaxDiffAreaAsyncOperation op);
        void CreateShadowCopy(CreateShadowCopyAsyncOperation op);
        void CreateRestorePoint(CreateRestorePointAsyncOperation op);
        void DeleteShadowCopy(DeleteShadowCopyAsyncOperation op);
        bool GetVolumeSchedule(out VolumeSchedule schedule);
        void AddSchedule(AddScheduleAsyncOperation op);
        /// <summary>
        /// RemoveSchedule and DeleteScheduleGateway both take DeleteScheduleAsyncOperation, even
        /// though their names differ.
        /// </summary>
        void RemoveSchedule(DeleteScheduleAsyncOperation op);
        void SetVersioning(SetVersioningAsyncOperation op);
        void GetDataFromGateway();
        void SetMaxDiffAreaGateway(SetMaxDiffAreaAsyncOperation op);
        void CreateShadowCopyGateway(CreateShadowCopyAsyncOperation op);
        void CreateRestorePointGateway(CreateRestorePointAsyncOperation op);
        void DeleteShadowCopyGateway(DeleteShadowCopyAsyncOperation op);
        void AddScheduleGateway(AddScheduleAsyncOperation op);
        void DeleteScheduleGateway(DeleteScheduleAsyncOperation op);
        void GetSnapshotStatistics(GetSnapshotStatisticsAsyncOperation op);
        void SetVersioningGateway(SetVersioningAsyncOperation op);
    }
}
