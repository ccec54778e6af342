using System;


[System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
[System.ServiceModel.ServiceContractAttribute(ConfigurationName="ITimeGateway")]
public interface ITimeGateway {
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ITimeGateway/ResumeVersioning", ReplyAction="http://tempuri.org/ITimeGateway/ResumeVersioningResponse")]
    void ResumeVersioning(string drive);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ITimeGateway/GetMountPoint", ReplyAction="http://tempuri.org/ITimeGateway/GetMountPointResponse")]
    string GetMountPoint();
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ITimeGateway/GetPointsInTime", ReplyAction="http://tempuri.org/ITimeGateway/GetPointsInTimeResponse")]
    [System.ServiceModel.ServiceKnownTypeAttribute(typeof(System.IO.MemoryStream))]
    [System.ServiceModel.ServiceKnownTypeAttribute(typeof(TimeInformation.WcfSnapshotInformation[]))]
    [System.ServiceModel.ServiceKnownTypeAttribute(typeof(TimeInformation.VolumeInformation))]
    [System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
    [System.ServiceModel.ServiceKnownTypeAttribute(typeof(System.Collections.Generic.Dictionary<System.DateTime, ulong>))]
    [System.ServiceModel.ServiceKnownTypeAttribute(typeof(TimeInformation.VolumeInformation[]))]
    [System.ServiceModel.ServiceKnownTypeAttribute(typeof(TimeInformation.VolumeSchedule))]
    [System.ServiceModel.ServiceKnownTypeAttribute(typeof(System.MarshalByRefObject))]
    [System.ServiceModel.ServiceKnownTypeAttribute(typeof(TimeInformation.WcfSnapshotInformation.TriggerType))]
    [System.ServiceModel.ServiceKnownTypeAttribute(typeof(TimeInformation.WcfSnapshotInformation))]
    [System.ServiceModel.ServiceKnownTypeAttribute(typeof(ZenbeRix.ActivationState))]
    [System.ServiceModel.ServiceKnownTypeAttribute(typeof(System.IO.Stream))]
    bool GetPointsInTime(string drive, ref System.Collections.ArrayList pointsInTime, ref string errorMessage);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ITimeGateway/GetNumberOfPointsInTime", ReplyAction="http://tempuri.org/ITimeGateway/GetNumberOfPointsInTimeResponse")]
    int GetNumberOfPointsInTime(string drive);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ITimeGateway/MountPointInTime", ReplyAction="http://tempuri.org/ITimeGateway/MountPointInTimeResponse")]
    bool MountPointInTime(string drive, int pointInTimeIndex, ref string mountPoint, ref string errorMessage);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ITimeGateway/MountTime", ReplyAction="http://tempuri.org/ITimeGateway/MountTimeResponse")]
    bool MountTime(string drive, long timestamp, ref string mountPoint, ref string errorMessage);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ITimeGateway/GetVolumeInformation", ReplyAction="http://tempuri.org/ITimeGateway/GetVolumeInformationResponse")]
    bool GetVolumeInformation(ref TimeInformation.VolumeInformation[] volumeInformation, ref string errorMessage);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ITimeGateway/SetVolumeDiffAreaSize", ReplyAction="http://tempuri.org/ITimeGateway/SetVolumeDiffAreaSizeResponse")]
    bool SetVolumeDiffAreaSize(string volumeName, string diffAreaName, long newSize, ref string errorMessage);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ITimeGateway/GetVolumeSnapshots", ReplyAction="http://tempuri.org/ITimeGateway/GetVolumeSnapshotsResponse")]
    bool GetVolumeSnapshots(string volumeName, ref TimeInformation.WcfSnapshotInformation[] snapshotInformation, ref string errorMessage);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ITimeGateway/CreateSnapshot", ReplyAction="http://tempuri.org/ITimeGateway/CreateSnapshotResponse")]
    bool CreateSnapshot(string volumeName, ref string errorMessage);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ITimeGateway/CreateSnapshotWithMeta", ReplyAction="http://tempuri.org/ITimeGateway/CreateSnapshotWithMetaResponse")]
    bool CreateSnapshotWithMeta(string volumeName, TimeInformation.WcfSnapshotInformation.TriggerType triggerType, string rule, ref string errorMessage);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ITimeGateway/CreateRestorePoint", ReplyAction="http://tempuri.org/ITimeGateway/CreateRestorePointResponse")]
    bool CreateRestorePoint(string description, ref string errorMessage);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ITimeGateway/DeleteSnapshot", ReplyAction="http://tempuri.org/ITimeGateway/DeleteSnapshotResponse")]
    bool DeleteSnapshot(string snapshotId, ref uint nbDeletedSnapshots, ref string errorMessage);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ITimeGateway/GetActivationState", ReplyAction="http://tempuri.org/ITimeGateway/GetActivationStateResponse")]
    bool GetActivationState(ref ZenbeRix.ActivationState state, ref System.DateTime expirationTime, ref string errorMessage);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ITimeGateway/GetLocalActivationState", ReplyAction="http://tempuri.org/ITimeGateway/GetLocalActivationStateResponse")]
    bool GetLocalActivationState(ref ZenbeRix.ActivationState state, ref System.DateTime expirationTime, ref string errorMessage);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ITimeGateway/Activate", ReplyAction="http://tempuri.org/ITimeGateway/ActivateResponse")]
    bool Activate(string email, string productKey, ref string errorMessage);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ITimeGateway/Deactivate", ReplyAction="http://tempuri.org/ITimeGateway/DeactivateResponse")]
    bool Deactivate(string email, string productKey, ref string errorMessage);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ITimeGateway/GetProductKey", ReplyAction="http://tempuri.org/ITimeGateway/GetProductKeyResponse")]
    bool GetProductKey(ref string productKey, ref string errorMessage);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ITimeGateway/GetEmailAddress", ReplyAction="http://tempuri.org/ITimeGateway/GetEmailAddressResponse")]
    bool GetEmailAddress(ref string emailAddress, ref string errorMessage);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ITimeGateway/GetNetShares", ReplyAction="http://tempuri.org/ITimeGateway/GetNetSharesResponse")]
    [System.ServiceModel.ServiceKnownTypeAttribute(typeof(System.MarshalByRefObject))]
    [System.ServiceModel.ServiceKnownTypeAttribute(typeof(TimeInformation.WcfSnapshotInformation[]))]
    [System.ServiceModel.ServiceKnownTypeAttribute(typeof(TimeInformation.WcfSnapshotInformation))]
    [System.ServiceModel.ServiceKnownTypeAttribute(typeof(TimeInformation.WcfSnapshotInformation.TriggerType))]
    [System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
    [System.ServiceModel.ServiceKnownTypeAttribute(typeof(System.Collections.Generic.Dictionary<System.DateTime, ulong>))]
    [System.ServiceModel.ServiceKnownTypeAttribute(typeof(TimeInformation.VolumeInformation[]))]
    [System.ServiceModel.ServiceKnownTypeAttribute(typeof(TimeInformation.VolumeInformation))]
    [System.ServiceModel.ServiceKnownTypeAttribute(typeof(System.IO.MemoryStream))]
    [System.ServiceModel.ServiceKnownTypeAttribute(typeof(ZenbeRix.ActivationState))]
    [System.ServiceModel.ServiceKnownTypeAttribute(typeof(System.IO.Stream))]
    [System.ServiceModel.ServiceKnownTypeAttribute(typeof(TimeInformation.VolumeSchedule))]
    bool GetNetShares(string serverName, ref System.Collections.ArrayList shares, ref string errorMessage);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ITimeGateway/GetVolumeSchedule", ReplyAction="http://tempuri.org/ITimeGateway/GetVolumeScheduleResponse")]
    bool GetVolumeSchedule(out TimeInformation.VolumeSchedule volumeSchedule, string volumeName, ref string errorMessage);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ITimeGateway/RemoveVolumeSchedule", ReplyAction="http://tempuri.org/ITimeGateway/RemoveVolumeScheduleResponse")]
    bool RemoveVolumeSchedule(string scheduleName, ref string errorMessage);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ITimeGateway/AddVolumeSchedule", ReplyAction="http://tempuri.org/ITimeGateway/AddVolumeScheduleResponse")]
    bool AddVolumeSchedule(string volumeName, ref TimeInformation.VolumeSchedule volumeSchedule, ref string errorMessage);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ITimeGateway/DeleteMountPoint", ReplyAction="http://tempuri.org/ITimeGateway/DeleteMountPointResponse")]
    void DeleteMountPoint();
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ITimeGateway/GetSnapshotStatistics", ReplyAction="http://tempuri.org/ITimeGateway/GetSnapshotStatisticsResponse")]
    bool GetSnapshotStatistics(out System.Collections.Generic.Dictionary<System.DateTime, ulong> statistics, string drive, string snapshotId);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ITimeGateway/GetVersioningInfo", ReplyAction="http://tempuri.org/ITimeGateway/GetVersioningInfoResponse")]
    [return: System.ServiceModel.MessageParameterAttribute(Name="stream")]
    System.IO.MemoryStream GetVersioningInfo();
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ITimeGateway/SetVersioningInfo", ReplyAction="http://tempuri.org/ITimeGateway/SetVersioningInfoResponse")]
    bool SetVersioningInfo(System.IO.MemoryStream stream, ref string errorMessage);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ITimeGateway/RestoreSystem", ReplyAction="http://tempuri.org/ITimeGateway/RestoreSystemResponse")]
    bool RestoreSystem(uint sequenceNumber, ref string errorMessage);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ITimeGateway/SuspendVersioning", ReplyAction="http://tempuri.org/ITimeGateway/SuspendVersioningResponse")]
    void SuspendVersioning(string drive);
}
