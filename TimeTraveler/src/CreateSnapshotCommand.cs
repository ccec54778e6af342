/*
 * Asks the client to create a snapshot of one volume, tagged with a trigger type and a rule, and
 * passes a fixed resource name to the base.
 */
namespace TimeTraveler
{
    using System;

    using TimeInformation;

    public class CreateSnapshotCommand : Command
    {
        private string m_volumeName;
        private SnapshotInformation.TriggerType m_eventType;
        private string m_rule;

        public CreateSnapshotCommand(TimeSpan timeout, MessagePublisher publisher, string volumeName,
                                     SnapshotInformation.TriggerType eventType,
                                     string rule) :
                                     base(timeout, publisher, "LogCreateSnapshotFail")
        {
            m_volumeName = volumeName;
            m_eventType = eventType;
            m_rule = rule;
        }

        public override bool Execute(TimeGatewayClient client, ref string errorMessage)
        {
            // The local trigger type is converted to the wire enum the client expects. The
            // client's bool result is discarded, so Execute always returns true and a failure
            // shows only through errorMessage.
            client.CreateSnapshotWithMeta(m_volumeName,
                                     SnapshotInformation.ConvertTriggerType(m_eventType),
                                     m_rule, ref errorMessage);
            return true;
        }
    }
}
