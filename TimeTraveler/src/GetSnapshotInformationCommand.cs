/*
 * Fetches the snapshot list of one volume through the client and exposes it as Snapshots; Execute
 * returns the client's own result.
 */
namespace TimeTraveler
{
    using System;
    using TimeInformation;


    public class GetSnapshotInformationCommand : Command
    {
        string m_volumeName;
        /// <summary>
        /// Filled by reference during Execute; null until then.
        /// </summary>
        WcfSnapshotInformation[] m_snapshots;

        public GetSnapshotInformationCommand(MessagePublisher publisher, string volumeName) :
                                            base(TimeSpan.MinValue, publisher, "LogGetSnapshotInformationFail")
        {
            m_volumeName = volumeName;
        }

        public WcfSnapshotInformation[] Snapshots
        {
            get { return m_snapshots; }
        }

        public override bool Execute(TimeGatewayClient client, ref string errorMessage)
        {
            return client.GetVolumeSnapshots(m_volumeName, ref m_snapshots, ref errorMessage);
        }
    }
}
