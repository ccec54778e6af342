namespace TimeInformation {
    using System.Runtime.Serialization;
    
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "3.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="VolumeInformation", Namespace="http://schemas.datacontract.org/2004/07/TimeInformation")]
    public partial struct VolumeInformation : System.Runtime.Serialization.IExtensibleDataObject {
        
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        private ulong m_allocatedForShadowCopiesSizeField;
        
        private string m_diffAreaNameField;
        
        private string m_driveLetterField;
        
        private ulong m_freeSpaceAvailableField;
        
        private long m_maxForShadowCopiesSizeField;
        
        private string m_nameField;
        
        private ulong m_numberOfShadowCopiesField;
        
        private ulong m_occupiedByShadowCopiesSizeField;
        
        private ulong m_volumeSizeField;
        
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public ulong m_allocatedForShadowCopiesSize {
            get {
                return this.m_allocatedForShadowCopiesSizeField;
            }
            set {
                this.m_allocatedForShadowCopiesSizeField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string m_diffAreaName {
            get {
                return this.m_diffAreaNameField;
            }
            set {
                this.m_diffAreaNameField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string m_driveLetter {
            get {
                return this.m_driveLetterField;
            }
            set {
                this.m_driveLetterField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public ulong m_freeSpaceAvailable {
            get {
                return this.m_freeSpaceAvailableField;
            }
            set {
                this.m_freeSpaceAvailableField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public long m_maxForShadowCopiesSize {
            get {
                return this.m_maxForShadowCopiesSizeField;
            }
            set {
                this.m_maxForShadowCopiesSizeField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string m_name {
            get {
                return this.m_nameField;
            }
            set {
                this.m_nameField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public ulong m_numberOfShadowCopies {
            get {
                return this.m_numberOfShadowCopiesField;
            }
            set {
                this.m_numberOfShadowCopiesField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public ulong m_occupiedByShadowCopiesSize {
            get {
                return this.m_occupiedByShadowCopiesSizeField;
            }
            set {
                this.m_occupiedByShadowCopiesSizeField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public ulong m_volumeSize {
            get {
                return this.m_volumeSizeField;
            }
            set {
                this.m_volumeSizeField = value;
            }
        }
    }
}


namespace TimeInformation {
    using System.Runtime.Serialization;
    using System;
    
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "3.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="WcfSnapshotInformation", Namespace="http://schemas.datacontract.org/2004/07/TimeInformation")]
    public partial struct WcfSnapshotInformation : System.Runtime.Serialization.IExtensibleDataObject {
        
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        private string m_attributesField;
        
        private string m_ruleField;
        
        private uint m_sequenceNumberField;
        
        private ulong m_sizeField;
        
        private string m_snapshotIdField;
        
        private long m_timeField;
        
        private global::TimeInformation.WcfSnapshotInformation.TriggerType m_triggerTypeField;
        
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string m_attributes {
            get {
                return this.m_attributesField;
            }
            set {
                this.m_attributesField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string m_rule {
            get {
                return this.m_ruleField;
            }
            set {
                this.m_ruleField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public uint m_sequenceNumber {
            get {
                return this.m_sequenceNumberField;
            }
            set {
                this.m_sequenceNumberField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public ulong m_size {
            get {
                return this.m_sizeField;
            }
            set {
                this.m_sizeField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string m_snapshotId {
            get {
                return this.m_snapshotIdField;
            }
            set {
                this.m_snapshotIdField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public long m_time {
            get {
                return this.m_timeField;
            }
            set {
                this.m_timeField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public global::TimeInformation.WcfSnapshotInformation.TriggerType m_triggerType {
            get {
                return this.m_triggerTypeField;
            }
            set {
                this.m_triggerTypeField = value;
            }
        }
        
        [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "3.0.0.0")]
        [System.Runtime.Serialization.DataContractAttribute(Name="WcfSnapshotInformation.TriggerType", Namespace="http://schemas.datacontract.org/2004/07/TimeInformation")]
        public enum TriggerType : int {
            
            [System.Runtime.Serialization.EnumMemberAttribute()]
            None = 0,
            
            [System.Runtime.Serialization.EnumMemberAttribute()]
            UserEvent = 1,
            
            [System.Runtime.Serialization.EnumMemberAttribute()]
            ScheduleEvent = 2,
            
            [System.Runtime.Serialization.EnumMemberAttribute()]
            UserRequest = 3,
            
            [System.Runtime.Serialization.EnumMemberAttribute()]
            SystemEvent = 4,
        }
    }
}


namespace TimeInformation {
    using System.Runtime.Serialization;
    
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "3.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="VolumeSchedule", Namespace="http://schemas.datacontract.org/2004/07/TimeInformation")]
    public partial struct VolumeSchedule : System.Runtime.Serialization.IExtensibleDataObject {
        
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        private long m_frequencyField;
        
        private string m_periodField;
        
        private string m_scheduleNameField;
        
        private System.TimeSpan m_startAtField;
        
        private System.DateTime m_startOnField;
        
        private System.TimeSpan m_stopAtField;
        
        private System.DateTime m_stopOnField;
        
        private string m_volumeNameField;
        
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public long m_frequency {
            get {
                return this.m_frequencyField;
            }
            set {
                this.m_frequencyField = value;
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public string m_period {
            get {
                return this.m_periodField;
            }
            set {
                this.m_periodField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string m_scheduleName {
            get {
                return this.m_scheduleNameField;
            }
            set {
                this.m_scheduleNameField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.TimeSpan m_startAt {
            get {
                return this.m_startAtField;
            }
            set {
                this.m_startAtField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.DateTime m_startOn {
            get {
                return this.m_startOnField;
            }
            set {
                this.m_startOnField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.TimeSpan m_stopAt {
            get {
                return this.m_stopAtField;
            }
            set {
                this.m_stopAtField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.DateTime m_stopOn {
            get {
                return this.m_stopOnField;
            }
            set {
                this.m_stopOnField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string m_volumeName {
            get {
                return this.m_volumeNameField;
            }
            set {
                this.m_volumeNameField = value;
            }
        }
    }
}

[System.Diagnostics.DebuggerStepThroughAttribute()]
[System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
public partial class TimeGatewayClient : System.ServiceModel.ClientBase<ITimeGateway>, ITimeGateway {
    
    public TimeGatewayClient() {
    }
    
    public TimeGatewayClient(string endpointConfigurationName) : 
            base(endpointConfigurationName) {
    }
    
    public TimeGatewayClient(string endpointConfigurationName, string remoteAddress) : 
            base(endpointConfigurationName, remoteAddress) {
    }
    
    public TimeGatewayClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
            base(endpointConfigurationName, remoteAddress) {
    }
    
    public TimeGatewayClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
            base(binding, remoteAddress) {
    }

    public void ResumeVersioning(string drive) {
        base.Channel.ResumeVersioning(drive);
    }

    public string GetMountPoint() {
        return base.Channel.GetMountPoint();
    }

    public bool GetPointsInTime(string drive, ref System.Collections.ArrayList pointsInTime, ref string errorMessage) {
        return base.Channel.GetPointsInTime(drive, ref pointsInTime, ref errorMessage);
    }

    public int GetNumberOfPointsInTime(string drive) {
        return base.Channel.GetNumberOfPointsInTime(drive);
    }

    public bool MountPointInTime(string drive, int pointInTimeIndex, ref string mountPoint, ref string errorMessage) {
        return base.Channel.MountPointInTime(drive, pointInTimeIndex, ref mountPoint, ref errorMessage);
    }

    public bool MountTime(string drive, long timestamp, ref string mountPoint, ref string errorMessage) {
        return base.Channel.MountTime(drive, timestamp, ref mountPoint, ref errorMessage);
    }

    public bool GetVolumeInformation(ref TimeInformation.VolumeInformation[] volumeInformation, ref string errorMessage) {
        return base.Channel.GetVolumeInformation(ref volumeInformation, ref errorMessage);
    }

    public bool SetVolumeDiffAreaSize(string volumeName, string diffAreaName, long newSize, ref string errorMessage) {
        return base.Channel.SetVolumeDiffAreaSize(volumeName, diffAreaName, newSize, ref errorMessage);
    }

    public bool GetVolumeSnapshots(string volumeName, ref TimeInformation.WcfSnapshotInformation[] snapshotInformation, ref string errorMessage) {
        return base.Channel.GetVolumeSnapshots(volumeName, ref snapshotInformation, ref errorMessage);
    }

    public bool CreateSnapshot(string volumeName, ref string errorMessage) {
        return base.Channel.CreateSnapshot(volumeName, ref errorMessage);
    }

    public bool CreateSnapshotWithMeta(string volumeName, TimeInformation.WcfSnapshotInformation.TriggerType triggerType, string rule, ref string errorMessage) {
        return base.Channel.CreateSnapshotWithMeta(volumeName, triggerType, rule, ref errorMessage);
    }

    public bool CreateRestorePoint(string description, ref string errorMessage) {
        return base.Channel.CreateRestorePoint(description, ref errorMessage);
    }

    public bool DeleteSnapshot(string snapshotId, ref uint nbDeletedSnapshots, ref string errorMessage) {
        return base.Channel.DeleteSnapshot(snapshotId, ref nbDeletedSnapshots, ref errorMessage);
    }

    public bool GetActivationState(ref ZenbeRix.ActivationState state, ref System.DateTime expirationTime, ref string errorMessage) {
        return base.Channel.GetActivationState(ref state, ref expirationTime, ref errorMessage);
    }

    public bool GetLocalActivationState(ref ZenbeRix.ActivationState state, ref System.DateTime expirationTime, ref string errorMessage) {
        return base.Channel.GetLocalActivationState(ref state, ref expirationTime, ref errorMessage);
    }

    public bool Activate(string email, string productKey, ref string errorMessage) {
        return base.Channel.Activate(email, productKey, ref errorMessage);
    }

    public bool Deactivate(string email, string productKey, ref string errorMessage) {
        return base.Channel.Deactivate(email, productKey, ref errorMessage);
    }

    public bool GetProductKey(ref string productKey, ref string errorMessage) {
        return base.Channel.GetProductKey(ref productKey, ref errorMessage);
    }

    public bool GetEmailAddress(ref string emailAddress, ref string errorMessage) {
        return base.Channel.GetEmailAddress(ref emailAddress, ref errorMessage);
    }

    public bool GetNetShares(string serverName, ref System.Collections.ArrayList shares, ref string errorMessage) {
        return base.Channel.GetNetShares(serverName, ref shares, ref errorMessage);
    }

    public bool GetVolumeSchedule(out TimeInformation.VolumeSchedule volumeSchedule, string volumeName, ref string errorMessage) {
        return base.Channel.GetVolumeSchedule(out volumeSchedule, volumeName, ref errorMessage);
    }

    public bool RemoveVolumeSchedule(string scheduleName, ref string errorMessage) {
        return base.Channel.RemoveVolumeSchedule(scheduleName, ref errorMessage);
    }

    public bool AddVolumeSchedule(string volumeName, ref TimeInformation.VolumeSchedule volumeSchedule, ref string errorMessage) {
        return base.Channel.AddVolumeSchedule(volumeName, ref volumeSchedule, ref errorMessage);
    }

    public void DeleteMountPoint() {
        base.Channel.DeleteMountPoint();
    }

    public bool GetSnapshotStatistics(out System.Collections.Generic.Dictionary<System.DateTime, ulong> statistics, string drive, string snapshotId) {
        return base.Channel.GetSnapshotStatistics(out statistics, drive, snapshotId);
    }

    public System.IO.MemoryStream GetVersioningInfo() {
        return base.Channel.GetVersioningInfo();
    }

    public bool SetVersioningInfo(System.IO.MemoryStream stream, ref string errorMessage) {
        return base.Channel.SetVersioningInfo(stream, ref errorMessage);
    }

    public bool RestoreSystem(uint sequenceNumber, ref string errorMessage) {
        return base.Channel.RestoreSystem(sequenceNumber, ref errorMessage);
    }

    public void SuspendVersioning(string drive) {
        base.Channel.SuspendVersioning(drive);
    }
}
