/*
 * Wraps an activation or deactivation request as a command. The constructor stores the mode, email
 * and product key. Execute forwards them to the matching client call, returns that call's result
 * and passes its error text back through errorMessage.
 */
namespace TimeTraveler
{
    using System;

    using System.ServiceProcess;

    using TimeInformation;

    public class ActivationCommand : Command
    {
        public enum Type
        {
            Activation = 0,
            Deactivation
        };

        Type m_type;
        string m_email;
        string m_productKey;

        public ActivationCommand(TimeSpan timeout, MessagePublisher publisher,
                                 string resourceName, Type type, string email, string productKey) :
                                 base(timeout, publisher, resourceName)
        {
            m_type = type;
            m_email = email;
            m_productKey = productKey;
        }

        public override bool Execute(TimeGatewayClient client, ref string errorMessage)
        {
            bool result = false;
            // A value outside the two cases calls the client not at all and returns false.
            switch (m_type)
            {
                case Type.Activation:
                    result = client.Activate(m_email, m_productKey, ref errorMessage);
                    break;
                case Type.Deactivation:
                    result = client.Deactivate(m_email, m_productKey, ref errorMessage);
                    break;
            }
            return result;
        }

        /// <summary>
        /// Any non-null ErrorMessage counts as an error, an empty string included.
        /// </summary>
        public override bool IsError()
        {
            return (null != ErrorMessage);
        }
    }
}
