/*
 * Suspends versioning on one drive through a call that returns nothing; Execute always returns
 * true and leaves errorMessage untouched, so no failure is reported through it.
 */
namespace TimeTraveler
{
    using System;
    using System.ServiceProcess;

    using TimeInformation;


    public class SuspendVersioningCommand : Command
    {
        string m_drive;
        public SuspendVersioningCommand(string drive, MessagePublisher publisher) :
                                    base(TimeSpan.MinValue, publisher, "LogSuspendVersioningFail")
        {
            m_drive = drive;
        }

        public override bool Execute(TimeGatewayClient client, ref string errorMessage)
        {
            client.SuspendVersioning(m_drive);
            return true;
        }
    }
}
