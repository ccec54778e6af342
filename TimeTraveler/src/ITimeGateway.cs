    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="ITimeGateway")]
    public interface ITimeGateway {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ITimeGateway/GetMountPoint", ReplyAction="http://tempuri.org/ITimeGateway/GetMountPointResponse")]
        string GetMountPoint();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ITimeGateway/GetPointsInTime", ReplyAction="http://tempuri.org/ITimeGateway/GetPointsInTimeResponse")]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(TimeTraveler.VolumeInformation[]))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(TimeTraveler.VolumeInformation))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(TimeTraveler.WcfSnapshotInformation[]))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(TimeTraveler.VolumeSchedule))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(TimeTraveler.WcfSnapshotInformation))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(TimeTraveler.ActivationState))]
        bool GetPointsInTime(string drive, ref System.Collections.ArrayList pointsInTime, ref string errorMessage);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ITimeGateway/GetNumberOfPointsInTime", ReplyAction="http://tempuri.org/ITimeGateway/GetNumberOfPointsInTimeResponse")]
        int GetNumberOfPointsInTime(string drive);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ITimeGateway/MountPointInTime", ReplyAction="http://tempuri.org/ITimeGateway/MountPointInTimeResponse")]
        bool MountPointInTime(string drive, int pointInTimeIndex, ref string mountPoint, ref string errorMessage);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ITimeGateway/MountTime", ReplyAction="http://tempuri.org/ITimeGateway/MountTimeResponse")]
        bool MountTime(string drive, long timestamp, ref string mountPoint, ref string errorMessage);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ITimeGateway/GetVolumeInformation", ReplyAction="http://tempuri.org/ITimeGateway/GetVolumeInformationResponse")]
        bool GetVolumeInformation(ref TimeTraveler.VolumeInformation[] volumeInformation, ref string errorMessage);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ITimeGateway/SetVolumeDiffAreaSize", ReplyAction="http://tempuri.org/ITimeGateway/SetVolumeDiffAreaSizeResponse")]
        bool SetVolumeDiffAreaSize(string volumeName, string diffAreaName, long newSize, ref string errorMessage);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ITimeGateway/GetVolumeSnapshots", ReplyAction="http://tempuri.org/ITimeGateway/GetVolumeSnapshotsResponse")]
        bool GetVolumeSnapshots(string volumeName, ref TimeTraveler.WcfSnapshotInformation[] snapshotInformation, ref string errorMessage);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ITimeGateway/CreateSnapshot", ReplyAction="http://tempuri.org/ITimeGateway/CreateSnapshotResponse")]
        bool CreateSnapshot(string volumeName, ref string errorMessage);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ITimeGateway/DeleteSnapshot", ReplyAction="http://tempuri.org/ITimeGateway/DeleteSnapshotResponse")]
        bool DeleteSnapshot(string snapshotId, ref uint nbDeletedSnapshots, ref string errorMessage);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ITimeGateway/GetActivationState", ReplyAction="http://tempuri.org/ITimeGateway/GetActivationStateResponse")]
        bool GetActivationState(ref TimeTraveler.ActivationState state, ref string errorMessage);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ITimeGateway/Activate", ReplyAction="http://tempuri.org/ITimeGateway/ActivateResponse")]
        bool Activate(string email, string productKey, ref string errorMessage);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ITimeGateway/Deactivate", ReplyAction="http://tempuri.org/ITimeGateway/DeactivateResponse")]
        bool Deactivate(string email, string productKey, ref string errorMessage);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ITimeGateway/GetProductKey", ReplyAction="http://tempuri.org/ITimeGateway/GetProductKeyResponse")]
        bool GetProductKey(ref string productKey, ref string errorMessage);

        [System.ServiceModel.OperationContractAttribute(Action = "http://tempuri.org/ITimeGateway/GetEmailAddress", ReplyAction = "http://tempuri.org/ITimeGateway/GetEmailAddressResponse")]
        bool GetEmailAddress(ref string emailAddress, ref string errorMessage);


        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(TimeTraveler.VolumeInformation[]))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(TimeTraveler.VolumeSchedule))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ITimeGateway/GetNetShares", ReplyAction="http://tempuri.org/ITimeGateway/GetNetSharesResponse")]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(TimeTraveler.ActivationState))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(TimeTraveler.VolumeInformation))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(TimeTraveler.WcfSnapshotInformation[]))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(TimeTraveler.WcfSnapshotInformation))]
        bool GetNetShares(string serverName, ref System.Collections.ArrayList shares, ref string errorMessage);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ITimeGateway/GetVolumeSchedule", ReplyAction="http://tempuri.org/ITimeGateway/GetVolumeScheduleResponse")]
        bool GetVolumeSchedule(out TimeTraveler.VolumeSchedule volumeSchedule, string volumeName, ref string errorMessage);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ITimeGateway/RemoveVolumeSchedule", ReplyAction="http://tempuri.org/ITimeGateway/RemoveVolumeScheduleResponse")]
        bool RemoveVolumeSchedule(string scheduleName, ref string errorMessage);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ITimeGateway/AddVolumeSchedule", ReplyAction="http://tempuri.org/ITimeGateway/AddVolumeScheduleResponse")]
        bool AddVolumeSchedule(string volumeName, ref TimeTraveler.VolumeSchedule volumeSchedule, ref string errorMessage);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ITimeGateway/DeleteMountPoint", ReplyAction="http://tempuri.org/ITimeGateway/DeleteMountPointResponse")]
        void DeleteMountPoint();
    }
