/*
 * Fetches the versioning information as a MemoryStream and keeps it in Stream for
 * TimeGateway.GetVersioningInfo to return. The client can only report problems by exception, since
 * errorMessage is never passed to it.
 */
using System;
using System.IO;

namespace TimeTraveler
{
    public class GetVersioningInfoCommand: Command
    {
        private System.IO.MemoryStream m_stream;
        public GetVersioningInfoCommand(MessagePublisher publisher)
            : base(TimeSpan.MinValue,
                   publisher,
                   "LogGetVersioningInfoFail")
        {
        }           

        public MemoryStream Stream
        {
            get { return m_stream; }
            set { m_stream = value; }
        }

        public override bool Execute(TimeGatewayClient client, ref string errorMessage)
        {
            m_stream = client.GetVersioningInfo();
            return true;
        }
    }
}
