namespace TimeTraveler
{
    using System;

    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "3.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name = "VolumeInformation", Namespace = "http://schemas.datacontract.org/2004/07/TimeTraveler")]
    public partial struct VolumeInformation : System.Runtime.Serialization.IExtensibleDataObject
    {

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

        public System.Runtime.Serialization.ExtensionDataObject ExtensionData
        {
            get
            {
                return this.extensionDataField;
            }
            set
            {
                this.extensionDataField = value;
            }
        }

        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public ulong m_allocatedForShadowCopiesSize
        {
            get
            {
                return this.m_allocatedForShadowCopiesSizeField;
            }
            set
            {
                this.m_allocatedForShadowCopiesSizeField = value;
            }
        }

        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public string m_diffAreaName
        {
            get
            {
                return this.m_diffAreaNameField;
            }
            set
            {
                this.m_diffAreaNameField = value;
            }
        }

        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public string m_driveLetter
        {
            get
            {
                return this.m_driveLetterField;
            }
            set
            {
                this.m_driveLetterField = value;
            }
        }

        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public ulong m_freeSpaceAvailable
        {
            get
            {
                return this.m_freeSpaceAvailableField;
            }
            set
            {
                this.m_freeSpaceAvailableField = value;
            }
        }

        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public long m_maxForShadowCopiesSize
        {
            get
            {
                return this.m_maxForShadowCopiesSizeField;
            }
            set
            {
                this.m_maxForShadowCopiesSizeField = value;
            }
        }

        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public string m_name
        {
            get
            {
                return this.m_nameField;
            }
            set
            {
                this.m_nameField = value;
            }
        }

        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public ulong m_numberOfShadowCopies
        {
            get
            {
                return this.m_numberOfShadowCopiesField;
            }
            set
            {
                this.m_numberOfShadowCopiesField = value;
            }
        }

        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public ulong m_occupiedByShadowCopiesSize
        {
            get
            {
                return this.m_occupiedByShadowCopiesSizeField;
            }
            set
            {
                this.m_occupiedByShadowCopiesSizeField = value;
            }
        }

        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public ulong m_volumeSize
        {
            get
            {
                return this.m_volumeSizeField;
            }
            set
            {
                this.m_volumeSizeField = value;
            }
        }
    }

    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "3.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name = "WcfSnapshotInformation", Namespace = "http://schemas.datacontract.org/2004/07/TimeTraveler")]
    public partial struct WcfSnapshotInformation : System.Runtime.Serialization.IExtensibleDataObject
    {

        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;

        private string m_attributesField;

        private string m_snapshotIdField;

        private long m_timeField;

        public System.Runtime.Serialization.ExtensionDataObject ExtensionData
        {
            get
            {
                return this.extensionDataField;
            }
            set
            {
                this.extensionDataField = value;
            }
        }

        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public string m_attributes
        {
            get
            {
                return this.m_attributesField;
            }
            set
            {
                this.m_attributesField = value;
            }
        }

        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public string m_snapshotId
        {
            get
            {
                return this.m_snapshotIdField;
            }
            set
            {
                this.m_snapshotIdField = value;
            }
        }

        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public long m_time
        {
            get
            {
                return this.m_timeField;
            }
            set
            {
                this.m_timeField = value;
            }
        }
    }

    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "3.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name = "VolumeSchedule", Namespace = "http://schemas.datacontract.org/2004/07/TimeTraveler")]
    public partial struct VolumeSchedule : System.Runtime.Serialization.IExtensibleDataObject
    {

        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;

        private long m_frequencyField;

        private string m_periodField;

        private string m_scheduleNameField;

        private TimeSpan m_startAtField;

        private DateTime m_startOnField;

        private TimeSpan m_stopAtField;

        private DateTime m_stopOnField;

        private string m_volumeNameField;

        public System.Runtime.Serialization.ExtensionDataObject ExtensionData
        {
            get
            {
                return this.extensionDataField;
            }
            set
            {
                this.extensionDataField = value;
            }
        }

        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public long m_frequency
        {
            get
            {
                return this.m_frequencyField;
            }
            set
            {
                this.m_frequencyField = value;
            }
        }

        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public string m_period
        {
            get
            {
                return this.m_periodField;
            }
            set
            {
                this.m_periodField = value;
            }
        }

        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public string m_scheduleName
        {
            get
            {
                return this.m_scheduleNameField;
            }
            set
            {
                this.m_scheduleNameField = value;
            }
        }

        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public TimeSpan m_startAt
        {
            get
            {
                return this.m_startAtField;
            }
            set
            {
                this.m_startAtField = value;
            }
        }

        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public DateTime m_startOn
        {
            get
            {
                return this.m_startOnField;
            }
            set
            {
                this.m_startOnField = value;
            }
        }

        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public TimeSpan m_stopAt
        {
            get
            {
                return this.m_stopAtField;
            }
            set
            {
                this.m_stopAtField = value;
            }
        }

        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public DateTime m_stopOn
        {
            get
            {
                return this.m_stopOnField;
            }
            set
            {
                this.m_stopOnField = value;
            }
        }

        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public string m_volumeName
        {
            get
            {
                return this.m_volumeNameField;
            }
            set
            {
                this.m_volumeNameField = value;
            }
        }
    }
}

[System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
[System.Diagnostics.DebuggerStepThroughAttribute()]
public class TimeGatewayClient : System.ServiceModel.ClientBase<ITimeGateway>, ITimeGateway
{

    public TimeGatewayClient()
    {
    }

    public TimeGatewayClient(string endpointConfigurationName) :
        base(endpointConfigurationName)
    {
    }

    public TimeGatewayClient(string endpointConfigurationName, string remoteAddress) :
        base(endpointConfigurationName, remoteAddress)
    {
    }

    public TimeGatewayClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) :
        base(endpointConfigurationName, remoteAddress)
    {
    }

    public TimeGatewayClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) :
        base(binding, remoteAddress)
    {
    }

    public string GetMountPoint()
    {
        return base.Channel.GetMountPoint();
    }

    public bool GetPointsInTime(string drive, ref System.Collections.ArrayList pointsInTime, ref string errorMessage)
    {
        return base.Channel.GetPointsInTime(drive, ref pointsInTime, ref errorMessage);
    }

    public int GetNumberOfPointsInTime(string drive)
    {
        return base.Channel.GetNumberOfPointsInTime(drive);
    }

    public bool MountPointInTime(string drive, int pointInTimeIndex, ref string mountPoint, ref string errorMessage)
    {
        return base.Channel.MountPointInTime(drive, pointInTimeIndex, ref mountPoint, ref errorMessage);
    }

    public bool MountTime(string drive, long timestamp, ref string mountPoint, ref string errorMessage)
    {
        return base.Channel.MountTime(drive, timestamp, ref mountPoint, ref errorMessage);
    }

    public bool GetVolumeInformation(ref TimeTraveler.VolumeInformation[] volumeInformation, ref string errorMessage)
    {
        return base.Channel.GetVolumeInformation(ref volumeInformation, ref errorMessage);
    }

    public bool SetVolumeDiffAreaSize(string volumeName, string diffAreaName, long newSize, ref string errorMessage)
    {
        return base.Channel.SetVolumeDiffAreaSize(volumeName, diffAreaName, newSize, ref errorMessage);
    }

    public bool GetVolumeSnapshots(string volumeName, ref TimeTraveler.WcfSnapshotInformation[] snapshotInformation, ref string errorMessage)
    {
        return base.Channel.GetVolumeSnapshots(volumeName, ref snapshotInformation, ref errorMessage);
    }

    public bool CreateSnapshot(string volumeName, ref string errorMessage)
    {
        return base.Channel.CreateSnapshot(volumeName, ref errorMessage);
    }

    public bool DeleteSnapshot(string snapshotId, ref uint nbDeletedSnapshots, ref string errorMessage)
    {
        return base.Channel.DeleteSnapshot(snapshotId, ref nbDeletedSnapshots, ref errorMessage);
    }

    public bool GetActivationState(ref TimeTraveler.ActivationState state, ref string errorMessage)
    {
        return base.Channel.GetActivationState(ref state, ref errorMessage);
    }

    public bool Activate(string email, string productKey, ref string errorMessage)
    {
        return base.Channel.Activate(email, productKey, ref errorMessage);
    }

    public bool Deactivate(string email, string productKey, ref string errorMessage)
    {
        return base.Channel.Deactivate(email, productKey, ref errorMessage);
    }

    public bool GetProductKey(ref string productKey, ref string errorMessage)
    {
        return base.Channel.GetProductKey(ref productKey, ref errorMessage);
    }

    public bool GetEmailAddress(ref string emailAddress, ref string errorMessage)
    {
        return base.Channel.GetEmailAddress(ref emailAddress, ref errorMessage);
    }

    public bool GetNetShares(string serverName, ref System.Collections.ArrayList shares, ref string errorMessage)
    {
        return base.Channel.GetNetShares(serverName, ref shares, ref errorMessage);
    }

    public bool GetVolumeSchedule(out TimeTraveler.VolumeSchedule volumeSchedule, string volumeName, ref string errorMessage)
    {
        return base.Channel.GetVolumeSchedule(out volumeSchedule, volumeName, ref errorMessage);
    }

    public bool RemoveVolumeSchedule(string scheduleName, ref string errorMessage)
    {
        return base.Channel.RemoveVolumeSchedule(scheduleName, ref errorMessage);
    }

    public bool AddVolumeSchedule(string volumeName, ref TimeTraveler.VolumeSchedule volumeSchedule, ref string errorMessage)
    {
        return base.Channel.AddVolumeSchedule(volumeName, ref volumeSchedule, ref errorMessage);
    }

    public void DeleteMountPoint()
    {
        base.Channel.DeleteMountPoint();
    }
}
