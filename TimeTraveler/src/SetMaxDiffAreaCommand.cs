/*
 * Wraps one service call that sets a volume's maximum diff area size: the constructor stores the
 * volume name, diff area name and size, and Execute hands them to the client.
 */
namespace TimeTraveler
{
    using System;

    public class SetMaxDiffAreaCommand : Command
    {
        private string m_volumeName;
        private string m_diffAreaName;
        private long m_newSize;

        /// <summary>
        /// Takes no publisher, unlike most commands here; newSize is passed to the service
        /// unchanged.
        /// </summary>
        public SetMaxDiffAreaCommand(string volumeName, string diffAreaName, long newSize) :
                                            base(TimeSpan.MinValue, null, "LogSetVolumeDiffAreaFail")
        {
            m_volumeName = volumeName;
            m_diffAreaName = diffAreaName;
            m_newSize = newSize;
        }

        public override bool Execute(TimeGatewayClient client, ref string errorMessage)
        {
            // The service's result is returned as is, so failure gives false, with any error text
            // coming back through errorMessage.
            return client.SetVolumeDiffAreaSize(m_volumeName, m_diffAreaName, m_newSize, ref errorMessage);
        }
    }
}
