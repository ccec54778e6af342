/*
 * Fetches volume information through the client and publishes the outcome, adding the volume count
 * to the error text when volumes came back.
 */
namespace TimeTraveler
{
    using System;
    using System.Text;
    using TimeInformation;

    using System.ComponentModel;

    public class GetVolumeInformationCommand : Command
    {
        global::TimeInformation.VolumeInformation[] m_volumes;
        public GetVolumeInformationCommand(MessagePublisher publisher) :
            base(TimeSpan.MinValue, publisher, "LogGetVolumeInformationFail")
        {
        }

        public global::TimeInformation.VolumeInformation[] Volumes
        {
            set
            {
                m_volumes = value;
            }
            get
            {
                return m_volumes;
            }
        }

        public override bool Execute(TimeGatewayClient client, ref string errorMessage)
        {
            global::TimeInformation.VolumeInformation[] volumes = null;
            bool ret = client.GetVolumeInformation(ref volumes, ref errorMessage);
            // Volumes is replaced only on success, so a failed call keeps whatever it held before.
            if (ret)
            {
                Volumes = volumes;
            }
            return ret;
        }

        // overidden to add the number of volumes in the message
        public override void PublishMessage()
        {
            // With no publisher nothing is published and MessagePublished is left unchanged.
            if (Publisher != null)
            {
                // A UserMessage takes precedence over the error text.
                if (UserMessage != null)
                {
                    Publisher.Publish(UserMessage, true);
                }
                else
                {
                    // With no volumes the plain error text is published.
                    if (Volumes == null || Volumes.Length == 0)
                    {
                        Publisher.Publish(ErrorMessage, true);
                    }
                    else
                    {
                        // The count and error text fill the VolumesAndError resource string; with
                        // three volumes it is formatted with "3" and ErrorMessage.
                        Publisher.Publish(string.Format(s_resources.GetString("VolumesAndError"), Volumes.Length.ToString(), ErrorMessage), true);
                    }
                }
                MessagePublished = true;
            }
        }

        /// <summary>
        /// Resources are looked up under the TimeGateway type and shared by all instances.
        /// </summary>
        private static ComponentResourceManager s_resources = new ComponentResourceManager(typeof(TimeGateway));
    }
}
