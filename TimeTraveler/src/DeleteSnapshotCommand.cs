/*
 * Deletes a snapshot by id and keeps the count the client reports, which NbDeletedSnapshots reads
 * back after Execute.
 */
namespace TimeTraveler
{
    using System;
    using TimeInformation;


    public class DeleteSnapshotCommand : Command
    {
        private string m_snapshotId;
        private uint m_nbDeletedSnapshots;

        public uint NbDeletedSnapshots
        {
            get { return m_nbDeletedSnapshots; }
        }

        /// <summary>
        /// Built with TimeSpan.MinValue and no publisher; the count stays zero until Execute runs.
        /// </summary>
        public DeleteSnapshotCommand(string snapshotId) : base(TimeSpan.MinValue, null, "LogDeleteSnapshotFail")
        {
            m_snapshotId = snapshotId;
        }

        public override bool Execute(TimeGatewayClient client, ref string errorMessage)
        {
            client.DeleteSnapshot(m_snapshotId, ref m_nbDeletedSnapshots, ref errorMessage);
            return true;
        }
    }
}
