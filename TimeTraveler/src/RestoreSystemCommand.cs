/*
 * Asks the service to restore the system to the point with the given sequence number; Execute
 * always returns true, so failure shows only through the error text or an exception.
 */
using System;
using TimeInformation;

namespace TimeTraveler
{
    public class RestoreSystemCommand : Command
    {
        private uint m_sequenceNumber;

        public RestoreSystemCommand( TimeSpan timeout, MessagePublisher publisher, uint sequenceNumber)
            : base(timeout, publisher, "LogRestoreSystemFail")
        {
            m_sequenceNumber = sequenceNumber;
        }

        public override bool Execute(TimeGatewayClient client, ref string errorMessage)
        {
            client.RestoreSystem(m_sequenceNumber, ref errorMessage);
            return true;
        }

    }
}
