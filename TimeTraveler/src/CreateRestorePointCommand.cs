/*
 * Creates a restore point with the given description through the gateway client; Execute ignores
 * the client's result and returns true, so only error text or an exception marks a failure.
 */
using System;
using TimeInformation;

namespace TimeTraveler
{
    public class CreateRestorePointCommand : Command
    {
        private string m_description;

        public CreateRestorePointCommand(TimeSpan timeout, MessagePublisher publisher, String description)
            : base(timeout, publisher, "CreateRestorePointFail")
        {
            m_description = description;
        }

        public override bool Execute(TimeGatewayClient client, ref string errorMessage)
        {
            client.CreateRestorePoint(m_description, ref errorMessage);
            return true;
        }
    }
}
