/*
 * Reads one stored value, the product key or the email address, chosen by InformationType.
 * TimeGateway.GetInformation runs this command and throws the error text when it fails.
 */
using System;
using TimeInformation;

namespace TimeTraveler
{
    public class GetInformationCommand : Command
    {
        private InformationType m_type;
        private String m_information;

        public GetInformationCommand(MessagePublisher publisher, InformationType type)
            : base(TimeSpan.MinValue, publisher, "LogGetInformationFail")
        {
            m_type = type;
        }

        public String Information
        {
            get { return m_information; }
        }

        public override bool Execute(TimeGatewayClient client, ref string errorMessage)
        {
            // The infirmation type has been verified by the caller
            switch (m_type)
            {
                // Any other type matches no case, which leaves Information null and errorMessage
                // untouched, so the run still counts as a success.
                case InformationType.ProductKey:
                    {
                        client.GetProductKey(ref m_information, ref errorMessage);
                        break;
                    }

                case InformationType.EmailAddress:
                    {
                        client.GetEmailAddress(ref m_information, ref errorMessage);
                        break;
                    }
            }
            return true;
        }

        public override bool IsError()
        {
            // An empty error string is treated as success here; only non-empty text is a failure.
            return (ErrorMessage != null && ErrorMessage.Length != 0);
        }
    }
}
