/*
 * Looks up the schedule of one volume. Found records whether the client found one, and
 * VolumeSchedule holds what the client returned.
 */
namespace TimeTraveler
{
    using System;

    using System.ServiceProcess;

    using TimeInformation;

    public class GetVolumeScheduleCommand : Command
    {
        string m_volumeName;
        VolumeSchedule m_volumeSchedule;
        bool m_found;

        public GetVolumeScheduleCommand(MessagePublisher publisher, string volumeName) :
                                            base(TimeSpan.MinValue, publisher, "LogGetVolumeScheduleFail")
        {
            m_volumeName = volumeName;
        }

        public VolumeSchedule VolumeSchedule
        {
            get { return m_volumeSchedule; }
        }

        public bool Found
        {
            get { return m_found; }
        }


        public override bool Execute(TimeGatewayClient client, ref string errorMessage)
        {
            m_found = client.GetVolumeSchedule(out m_volumeSchedule, m_volumeName, ref errorMessage);

            return m_found;
        }

        public override bool IsError()
        {
            // Unlike a bare null check, an empty ErrorMessage is not an error, so Found being
            // false with no error text is not reported as one.
            return (ErrorMessage != null) && (ErrorMessage.Length != 0);
        }
    }
}
