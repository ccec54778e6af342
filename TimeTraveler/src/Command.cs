/*
 * Defines the command objects that TimeGateway.RemoteOperation runs against the gateway client.
 * Each command wraps one service call with its arguments, a per-call timeout and the resource name
 * of its trace format, and keeps the call's results for the caller to read after the run.
 * RemoteOperation sets Status from Execute's return and ErrorMessage from the error text Execute
 * fills in. When an exception occurs, it calls the Handle methods, which can ask for another
 * attempt through retry. At the end it asks IsError; on error it calls OnConnectionAbort (only
 * when the client is broken), then PublishMessage, then TraceError.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.ServiceModel;
using TimeInformation;
using TimeTraveler;

namespace TimeTraveler
{
    /// <summary>
    /// Base command whose Execute makes no call and reports success, so each subclass overrides
    /// Execute to make its real service call. The other virtual methods give the default error
    /// handling that RemoteOperation relies on.
    /// </summary>
    public class Command
    {
        private MessagePublisher m_publisher;
        /// <summary>
        /// Resource key of the format string that the base TraceError writes to the trace when the
        /// command fails.
        /// </summary>
        private string m_resource;

        //Members for identifying
        //if the command has failed
        private System.String m_errorMessage;

        //Member passed to the message publisher
        private System.String m_userMessage;

        //A message can be published by this command
        //or the message has already been published by another layer        
        private System.Boolean m_messagePublished;

        //By default a command has a fail status
        private System.Boolean m_status;

        // Timeout for the service request
        private TimeSpan m_timeout = TimeSpan.MinValue;

        /// <summary>
        /// Built from TimeGateway's type, so every lookup, including the timeout text and each
        /// command's trace format, reads TimeGateway's resources.
        /// </summary>
        private static System.ComponentModel.ComponentResourceManager s_resources = new System.ComponentModel.ComponentResourceManager(typeof(TimeGateway));

        /// <summary>
        /// A timeout of TimeSpan.MinValue means RemoteOperation leaves the client's own operation
        /// timeout in place for this call.
        /// </summary>
        public Command(TimeSpan timeout, MessagePublisher publisher, String resource)
        {
            m_timeout = timeout;
            m_publisher = publisher;
            m_resource = resource;           
        }

        public System.TimeSpan Timeout {
            get { return m_timeout; }
        }

        public MessagePublisher Publisher
        {
            get { return m_publisher; }
        }

        public String Resource
        {
            get { return m_resource; }
        }

        public System.String ErrorMessage
        {
            get { return m_errorMessage; }
            set { m_errorMessage = value; }
        }

        public System.String UserMessage
        {
            get { return m_userMessage; }
            set { m_userMessage = value; }
        }

        public System.Boolean MessagePublished
        {
            get { return m_messagePublished; }
            set { m_messagePublished = value; }
        }

        public System.Boolean Status
        {
            get { return m_status; }
            set { m_status = value; }
        }

        /// <summary>
        /// The return value becomes Status. A call that reports failure only through errorMessage
        /// can still return true, because RemoteOperation copies errorMessage into ErrorMessage
        /// afterwards.
        /// </summary>
        public virtual bool Execute(TimeGatewayClient client, ref String errorMessage)
        {
            return true;
        }

        /// <summary>
        /// A command is in error when error text was recorded or Status is false. Status is
        /// assigned only from Execute's return, so it keeps its default of false when an exception
        /// stopped Execute.
        /// </summary>
        public virtual bool IsError()
        {
            return (ErrorMessage != null || m_status == false);
        }

        /// <summary>
        /// User text takes priority over error text. When a publisher is present, MessagePublished
        /// becomes true even if both texts are null and nothing was sent; with no publisher nothing
        /// happens at all.
        /// </summary>
        public virtual void PublishMessage()
        {
            if (Publisher != null)
            {
                if (m_userMessage != null)
                {
                    Publisher.Publish(m_userMessage, true);
                }
                else if (m_errorMessage != null)
                {
                    Publisher.Publish(m_errorMessage, true);
                }

                m_messagePublished = true;
            }
        }

        /// <summary>
        /// Called only after a failed run finds the client neither Opened nor Created and aborts
        /// it; the base version does nothing.
        /// </summary>
        public virtual void OnConnectionAbort()
        {
        }

        /// <summary>
        /// The default gives up at once and leaves retry false. The stack goes to callStack for
        /// tracing, and the user text fills the timeout value, such as 00:00:30, into the
        /// TimeInformationTimeout format.
        /// </summary>
        public virtual void HandleTimeoutException(TimeoutException timeoutException, string timeoutValue, ref int retryCounter, ref string callStack, ref bool retry)
        {
            ErrorMessage = timeoutException.Message;
            callStack = timeoutException.StackTrace;
            UserMessage = String.Format(s_resources.GetString("TimeInformationTimeout"), timeoutValue);
        }

        /// <summary>
        /// Default for exceptions that are neither timeouts nor communication faults: record the
        /// message and stack and do not retry; retryCounter is left unchanged.
        /// </summary>
        public virtual void HandleException(Exception exception, ref int retryCounter, ref string callStack, ref bool retry)
        {
            ErrorMessage = exception.Message;
            callStack = exception.StackTrace;
        }


        /// <summary>
        /// Formats the Resource string with the error text and the call stack, separated by a
        /// newline, as its single argument; lastReport is not used by this version.
        /// </summary>
        public virtual void TraceError(string callStack, DateTime lastReport)
        {
            Trace.TraceInformation(String.Format(s_resources.GetString(Resource), ErrorMessage + '\n' + callStack));
        }
    }

    /// <summary>
    /// Reads the points in time recorded for one drive. Failures are published only when the
    /// command was built with publishMessage true.
    /// </summary>
    public class GetPointsInTimeCommand : Command
    {
        private String m_drive;
        private System.Collections.ArrayList m_pointsInTime;
        private bool m_publishMessage;

        private static System.ComponentModel.ComponentResourceManager s_resources = new System.ComponentModel.ComponentResourceManager(typeof(TimeGateway));

        public GetPointsInTimeCommand(System.String drive, bool publishMessage, MessagePublisher publisher)
            : base(TimeSpan.MinValue,
                   publisher,
                   "LogGetPointsInTimeFail")

        {
            m_drive = drive;
            m_publishMessage = publishMessage;

        }

        public System.Collections.ArrayList PointsInTime
        {
            get { return m_pointsInTime; }
        }

        public override bool Execute(TimeGatewayClient client, ref string errorMessage)
        {
            // The client fills m_pointsInTime by ref and its result is not checked, so success
            // depends only on the error text, which is what the IsError override tests.
            client.GetPointsInTime(m_drive, ref m_pointsInTime, ref errorMessage);
            return true;
        }

        /// <summary>
        /// retryCounter is shared with RemoteOperation's communication handler. Example: a
        /// communication fault raises it to 1 and retries; a timeout on the next pass raises it to
        /// 2, so the timeout is recorded instead of retried.
        /// </summary>
        public override void HandleTimeoutException(TimeoutException timeoutException, string timeoutValue, ref int retryCounter, ref string callStack, ref bool retry)
        {
            // Reissuing the request once before reporting the timeout
            ++retryCounter;
            if (retryCounter == 2)
            {
                ErrorMessage = timeoutException.Message;
                callStack = timeoutException.StackTrace;
                UserMessage = String.Format(s_resources.GetString("TimeInformationTimeout"), timeoutValue);
            }
            else
            {
                retry = true;
            }
        }

        /// <summary>
        /// Only recorded error text counts as an error; Status is ignored, since Execute always
        /// returns true.
        /// </summary>
        public override bool IsError()
        {
            return (ErrorMessage != null);
        }

        /// <summary>
        /// Does nothing unless the command was built with publishMessage true. When UserMessage is
        /// null, it sends ErrorMessage without a null check.
        /// </summary>
        public override void PublishMessage()
        {
            if (m_publishMessage && Publisher != null)
            {
                if (UserMessage != null)
                {
                    Publisher.Publish(UserMessage, true);
                }
                else
                {
                    Publisher.Publish(ErrorMessage, true);
                }

                MessagePublished = true;
            }
        }

        /// <summary>
        /// Traces only when the lastReport passed in is DateTime.MinValue; TimeGateway resets its
        /// copy to that value after each successful GetPointsInTime.
        /// </summary>
        public override void TraceError(string callStack, DateTime lastReport)
        {
            if (lastReport == DateTime.MinValue)
            {
                lastReport = DateTime.Now;
                Trace.TraceInformation(String.Format(s_resources.GetString("LogGetPointsInTimeFail"), ErrorMessage + '\n' + callStack));
            }
        }
    }

    /// <summary>
    /// Asks the client for its mount point. It keeps an ITime and a value to write back into it if
    /// the connection is aborted after a failure.
    /// </summary>
    public class GetMountPointCommand : Command
    {
        private ITime m_time;
        private int m_timeValue;
        private string m_mountPoint;

        public GetMountPointCommand(ITime time, int timeValue, MessagePublisher publisher)
            : base(TimeSpan.MinValue,
                 publisher,
                 "LogGetMountPointFail")
        {
            m_time = time;
            m_timeValue = timeValue;
        }

        public string MountPoint
        {
            get { return m_mountPoint; }
        }

        public override bool Execute(TimeGatewayClient client, ref string errorMessage)
        {
            // errorMessage is not passed to the client, so a failure here can only arrive as an
            // exception.
            m_mountPoint = client.GetMountPoint();
            return true;
        }

        public override bool IsError()
        {
            return (ErrorMessage != null);
        }

      
        /// <summary>
        /// After a failed run aborts the connection, restores the TimeValue given at construction,
        /// if an ITime was supplied.
        /// </summary>
        public override void OnConnectionAbort()
        {
            if (m_time != null)
            {
                m_time.TimeValue = m_timeValue;
            }
        }     
    }

    /// <summary>
    /// Set the schedule through VolumeSchedule before running. The client receives it by ref, and
    /// the client's bool result becomes Status, so the base IsError counts false as a failure.
    /// </summary>
    public class AddVolumeScheduleCommand : Command
    {
        private string m_volumeName;
        private TimeInformation.VolumeSchedule m_volumeSchedule;

        public AddVolumeScheduleCommand(TimeSpan timeout, MessagePublisher publisher, String volumeName)
            : base(timeout, publisher, "LogAddVolumeScheduleFail")
        {
            m_volumeName = volumeName;
        }

        public TimeInformation.VolumeSchedule VolumeSchedule
        {
            get { return m_volumeSchedule; }
            set { m_volumeSchedule = value; }
        }

        public override bool Execute(TimeGatewayClient client, ref string errorMessage)
        {
            return client.AddVolumeSchedule(m_volumeName, ref m_volumeSchedule, ref errorMessage);
        }
    }

    public class GetSnapshotStatisticsCommand : Command
    {
        public string m_drive;
        public string m_snapshotId;
        public Dictionary<DateTime, ulong> m_statistics;

        public GetSnapshotStatisticsCommand(MessagePublisher publisher, string drive, string snapshotId) :
            base(TimeSpan.MinValue, publisher, "LogGetSnapshotStatisticsFail")
        {
            m_drive = drive;
            m_snapshotId = snapshotId;
        }

        public Dictionary<DateTime, ulong> Statistics {
            get { return m_statistics; }
        }

        public override bool Execute(TimeGatewayClient client, ref string errorMessage)
        {
            // The client's bool result becomes Status, so a false return is an error under the
            // base IsError even when no text was recorded.
            return client.GetSnapshotStatistics(out m_statistics, m_drive, m_snapshotId);
        }
    }

    /// <summary>
    /// Reads the local activation state and its expiration time; m_expirationTime stays
    /// DateTime.MinValue unless the client sets it.
    /// </summary>
    public class GetActivationStateCommand : Command
    {
        private ITime m_ITime;
        private int m_timeValue;
        private ZenbeRix.ActivationState m_state;
        private DateTime m_expirationTime = DateTime.MinValue;

        public GetActivationStateCommand(TimeSpan timeSpan, MessagePublisher publisher, ITime ITime, int timeValue)
            : base(timeSpan, publisher, "LogGetActivationStateFail")
        {
            m_ITime = ITime;
            m_timeValue = timeValue;
        }

        public ZenbeRix.ActivationState State
        {
            get { return m_state; }
        }

        public DateTime ExpirationTime
        {
            get { return m_expirationTime; }
        }

        public override bool Execute(TimeGatewayClient client, ref string errorMessage)
        {
            client.GetLocalActivationState(ref m_state, ref m_expirationTime, ref errorMessage);
            return true;
        }

        public override bool IsError()
        {
            return (ErrorMessage != null);
        }

        /// <summary>
        /// Same write-back as the mount point command: the stored time value goes back into the
        /// ITime when the failed connection is aborted.
        /// </summary>
        public override void OnConnectionAbort()
        {
            if (m_ITime != null)
            {
                m_ITime.TimeValue = m_timeValue;
            }
        }
    }

    /// <summary>
    /// Built with no publisher and an empty PublishMessage, so its failures are only traced and
    /// written to the event log.
    /// </summary>
    public class DeleteMountPointCommand : Command
    {
        public DeleteMountPointCommand()
            : base(TimeSpan.MinValue, null, "LogDeleteMountPointFail")
        {
        }

        public override bool Execute(TimeGatewayClient client, ref string errorMessage)
        {
            client.DeleteMountPoint();
            return true;
        }

        public override bool IsError()
        {
            return (ErrorMessage != null);
        }

        public override void PublishMessage()
        {
        }
    }

    public class MountPointInTimeCommand : Command
    {
        private DateTime m_time;
        private string m_drive;
        private string m_mountPoint;
        private ITimeTraveler m_timeTraveler;
        bool m_publish;

        public MountPointInTimeCommand(MessagePublisher publisher,
                                       string drive,
                                       DateTime time,
                                       ITimeTraveler timeTraveler,
                                       bool publish)
            : base(TimeSpan.MinValue,
                   publisher,
                   "LogMountPointFail")
        {
            m_time = time;
            m_drive = drive;
            m_timeTraveler = timeTraveler;
            m_publish = publish;
        }

        public string MountPoint
        {
            get { return m_mountPoint; }
        }

        public override bool Execute(TimeGatewayClient client, ref string errorMessage)
        {
            // The time is sent as a Windows file time, the count of 100-nanosecond ticks since
            // 1601 UTC, converted from m_time.
            client.MountTime(m_drive, m_time.ToFileTime(), ref m_mountPoint, ref errorMessage);
            return true;
        }

        public override bool IsError()
        {
            return (ErrorMessage != null);
        }


        public override void HandleException(Exception exception, ref int retryCounter, ref string callStack, ref bool retry)
        {
            // The command notifies the drive and recalls the service one time. 
            // If the method fails again, it stops
            if (++retryCounter < 2)
            {
                m_timeTraveler.Notify(m_drive);
                retry = true;
                return;
            }
            // Reached when retryCounter moves from 1 to 2. That counter may have been raised
            // earlier by a communication fault, since RemoteOperation shares it across exception
            // kinds.
            ErrorMessage = exception.Message;
            callStack = exception.StackTrace;
        }

        /// <summary>
        /// Publishes only when built with publish true, and leaves MessagePublished unchanged,
        /// unlike the base version.
        /// </summary>
        public override void PublishMessage()
        {
            if (m_publish && Publisher != null)
            {
                if (UserMessage != null)
                {
                    Publisher.Publish(UserMessage, true);
                }
                else
                {
                    Publisher.Publish(ErrorMessage, true);
                }
            }
        }

        
    }

    public class SetVersioningInfoCommand : Command
    {
        private System.IO.MemoryStream m_stream;

        public SetVersioningInfoCommand(System.IO.MemoryStream stream, MessagePublisher publisher)
            : base(TimeSpan.MinValue,
                   publisher,
                   "LogSetVersioningInfoFail")
        {
            m_stream = stream;
        }

        public override bool Execute(TimeGatewayClient client, ref string errorMessage)
        {
            // Clearing errorMessage first means the only text recorded is what the client writes.
            // Status is set here and again by RemoteOperation from the same return value.
            errorMessage = null;
            Status = client.SetVersioningInfo(m_stream, ref errorMessage);
            return Status;
        }
    }


    public class RemoveVolumeScheduleCommand : Command
    {
        private String m_name;

        public RemoveVolumeScheduleCommand(MessagePublisher publisher, String name)
            : base(TimeSpan.MinValue, publisher, "LogRemoveVolumeScheduleFail")
        {
            m_name = name;
        }

        public override bool Execute(TimeGatewayClient client, ref string errorMessage)
        {
            // The client's bool result becomes Status, so the base IsError reports a false return
            // as a failure.
            return client.RemoveVolumeSchedule(m_name, ref errorMessage);
        }
    }
}
