#if CLUSTEREDFILESERVER
using System;
using System.Windows.Forms;
using System.Collections;
using System.ComponentModel;
using System.ServiceModel;

namespace TimeTraveler
{
    class TimeGateway
    {
        private static ComponentResourceManager s_resources = new ComponentResourceManager(typeof(TimeTraveler));
        
        private TimeGatewayClient m_timeGatewayClient;
        private Tracer m_tracer;
        private DateTime m_lastReport = DateTime.MinValue;

        public TimeGateway(MessagePublisher messagePublisher, ref TraceForm traceForm)
        {
            m_timeGatewayClient = new TimeGatewayClient();
            m_tracer = new Tracer(s_resources.GetString("ProductName"), ref traceForm);
        }

        public void Close()
        {
            m_timeGatewayClient.Close();
        }
#region TimeGateway
        public string GetMountPoint(ref TimeTravelerBar timeTravelerBar, int timeValue, MessagePublisher messagePublisher)
        {
            string mountPoint = null;
            string traceError = null;
            string userError = null;
            string stackTrace = null;

            bool retry = true;
            int progressiveRetryCount = 0;
            while (retry)
            {
                try
                {
                    retry = false;
                    if (m_timeGatewayClient == null)
                    {
                        m_timeGatewayClient = new TimeGatewayClient();
                    }
                    else if (m_timeGatewayClient.State != CommunicationState.Opened && m_timeGatewayClient.State != CommunicationState.Created)
                    {
                        m_timeGatewayClient = new TimeGatewayClient();
                    }
                    mountPoint = m_timeGatewayClient.GetMountPoint();

                }
                catch (TimeoutException e)
                {
                    traceError = e.Message;
                    stackTrace = e.StackTrace;
                    userError = String.Format(s_resources.GetString("TimeInformationTimeout"), m_timeGatewayClient.InnerChannel.OperationTimeout.ToString());
                }
                catch (CommunicationException e)
                {
                    progressiveRetryCount += 1;
                    if (progressiveRetryCount == 2)
                    {
                        traceError = e.Message;
                        stackTrace = e.StackTrace;
                        userError = s_resources.GetString("CannotContact");
                    }
                    else
                    {
                        retry = true;
                    }
                }
                catch (Exception e)
                {
                    traceError = e.Message;
                    stackTrace = e.StackTrace;
                }
            }

            if (traceError != null)
            {
                if (m_timeGatewayClient.State != CommunicationState.Opened && m_timeGatewayClient.State != CommunicationState.Created)
                {
                    m_timeGatewayClient.Abort();

                    timeTravelerBar.TimeValue = timeValue;
                }
                if (userError != null)
                {
                    messagePublisher.Publish(userError, true);
                }
                else if (traceError != null)
                {
                    messagePublisher.Publish(traceError, true);
                }
                m_tracer.Log(String.Format(s_resources.GetString("LogGetMountPointFail"), traceError), stackTrace, Tracer.TraceType.Error);
                return null;
            }

            if (mountPoint != null)
            {
                mountPoint = mountPoint.Replace('\\', '/');
            }
            return mountPoint;
        }
    
        public void DeleteMountPoint()
        {
            string traceError = null;
            string stackTrace = null;

            bool retry = true;
            int progressiveRetryCount = 0;
            while (retry)
            {
                try
                {
                    retry = false;
                    if (m_timeGatewayClient == null)
                    {
                        m_timeGatewayClient = new TimeGatewayClient();
                    }
                    else if (m_timeGatewayClient.State != CommunicationState.Opened && m_timeGatewayClient.State != CommunicationState.Created)
                    {
                        m_timeGatewayClient = new TimeGatewayClient();
                    }

                    m_timeGatewayClient.DeleteMountPoint();
                }
                catch (TimeoutException e)
                {
                    traceError = e.Message;
                    stackTrace = e.StackTrace;
                    string userError = String.Format(s_resources.GetString("TimeInformationTimeout"), m_timeGatewayClient.InnerChannel.OperationTimeout.ToString());
                }
                catch (CommunicationException e)
                {
                    progressiveRetryCount += 1;
                    if (progressiveRetryCount == 2)
                    {
                        traceError = e.Message;
                        stackTrace = e.StackTrace;
                        string userError = s_resources.GetString("CannotContact");
                    }
                    else
                    {
                        retry = true;
                    }
                }
                catch (Exception e)
                {
                    traceError = e.Message;
                    stackTrace = e.StackTrace;
                }
            }

            if (traceError != null)
            {
                if (m_timeGatewayClient.State != System.ServiceModel.CommunicationState.Opened && m_timeGatewayClient.State != CommunicationState.Created)
                {
                    m_timeGatewayClient.Abort();
                }
                m_tracer.Log(String.Format(s_resources.GetString("LogDeleteMountPointFail"), traceError), stackTrace, Tracer.TraceType.Error);
            }
        }

        public bool GetPointsInTime(string drive, ref ArrayList pointsInTime, MessagePublisher messagePublisher, bool publishMessage)
        {
            string traceError = null;
            string userError = null;
            string stackTrace = "";

            if ((drive == null) || (0 == drive.Length))
            {
                // drive not available now
                return true;
            }

            bool retry = true;
            int progressiveRetryCount = 0;
            while (retry)
            {
                try
                {
                    retry = false;
                    if (m_timeGatewayClient == null)
                    {
                        m_timeGatewayClient = new TimeGatewayClient();
                    }
                    else if (m_timeGatewayClient.State != CommunicationState.Opened && m_timeGatewayClient.State != CommunicationState.Created)
                    {
                        m_timeGatewayClient = new TimeGatewayClient();
                    }
                    m_timeGatewayClient.GetPointsInTime(drive, ref pointsInTime, ref traceError);
                }
                catch (TimeoutException e)
                {
                    progressiveRetryCount += 1;
                    if (progressiveRetryCount == 2)
                    {
                        traceError = e.Message;
                        stackTrace = e.StackTrace;
                        userError = String.Format(s_resources.GetString("TimeInformationTimeout"), m_timeGatewayClient.InnerChannel.OperationTimeout.ToString());
                    }
                    else
                    {
                        retry = true;
                    }
                }
                catch (CommunicationException e)
                {
                    progressiveRetryCount += 1;
                    if (progressiveRetryCount == 2)
                    {
                        traceError = e.Message;
                        stackTrace = e.StackTrace;
                        userError = s_resources.GetString("CannotContact");
                    }
                    else
                    {
                        retry = true;
                    }
                }
                catch (Exception e)
                {
                    traceError = e.Message;
                    stackTrace = e.StackTrace;
                }
            }

            if (traceError != null)
            {
                if (m_timeGatewayClient.State != CommunicationState.Opened && m_timeGatewayClient.State != CommunicationState.Created)
                {
                    m_timeGatewayClient.Abort();
                }
                if (publishMessage)
                {
                    if (userError != null)
                    {
                        messagePublisher.Publish(userError, true);
                    }
                    else if (traceError != null)
                    {
                        messagePublisher.Publish(traceError, true);
                    }
                }
                if (m_lastReport == DateTime.MinValue)
                {
                    m_lastReport = DateTime.Now;
                    m_tracer.Log(String.Format(s_resources.GetString("LogGetPointsInTimeFail"), traceError), stackTrace, Tracer.TraceType.Error);
                }
                return false;
            }
            m_lastReport = DateTime.MinValue;
            return true;
        }

        public bool MountPointInTime(int index, string drive, ref ArrayList pointsInTime, HistoryObserver historyObserver, ref string mountPoint, MessagePublisher messagePublisher, bool publish)
        {
            string traceError = null;
            string userError = null;
            string stackTrace = "";

            bool retry = true;
            int progressiveRetryCount = 0;
            while (retry)
            {
                try
                {
                    retry = false;
                    if (m_timeGatewayClient == null)
                    {
                        m_timeGatewayClient = new TimeGatewayClient();
                    }
                    else if (m_timeGatewayClient.State != CommunicationState.Opened && m_timeGatewayClient.State != CommunicationState.Created)
                    {
                        m_timeGatewayClient = new TimeGatewayClient();
                    }
                    m_timeGatewayClient.MountTime(drive, ((DateTime)pointsInTime[index]).ToFileTime(), ref mountPoint, ref traceError);
                }
                catch (System.TimeoutException e)
                {
                    traceError = e.Message;
                    stackTrace = e.StackTrace;
                    userError = String.Format(s_resources.GetString("TimeInformationTimeout"), m_timeGatewayClient.InnerChannel.OperationTimeout.ToString());
                }
                catch (System.ServiceModel.CommunicationException e)
                {
                    progressiveRetryCount += 1;
                    if (progressiveRetryCount >= 3)
                    {
                        traceError = e.Message;
                        stackTrace = e.StackTrace;
                        userError = s_resources.GetString("CannotContact");
                    }
                    else
                    {
                        retry = true;
                    }
                }
                catch (Exception e)
                {
                    progressiveRetryCount += 1;
                    if (progressiveRetryCount >= 2)
                    {
                        traceError = e.Message;
                        stackTrace = e.StackTrace;
                    }
                    else
                    {
                        historyObserver.Notify(drive);
                        retry = true;
                    }
                }
            }

            if (traceError != null)
            {
                if (m_timeGatewayClient.State != CommunicationState.Opened && m_timeGatewayClient.State != CommunicationState.Created)
                {
                    m_timeGatewayClient.Abort();
                }
                if (publish)
                {
                    if (userError != null)
                    {
                        messagePublisher.Publish(userError, true);
                    }
                    else if (traceError != null)
                    {
                        messagePublisher.Publish(traceError, true);
                    }
                }
                m_tracer.Log(String.Format(s_resources.GetString("LogMountPointFail"), traceError), stackTrace, Tracer.TraceType.Error);
                return false;
            }

            String computerName = SystemInformation.ComputerName;
            mountPoint = mountPoint.Replace("localhost", computerName);

            return true;
        }
#endregion
#region TimeGatewayManager
        public bool GetNetShares(ref SortedList shares, MessagePublisher messagePublisher)
        {
            string traceError = null;
            string userError = null;
            string stackTrace = "";

            bool retry = true;
            int progressiveRetryCount = 0;
            while (retry)
            {
                try
                {
                    retry = false;
                    if (m_timeGatewayClient == null)
                    {
                        m_timeGatewayClient = new TimeGatewayClient();
                    }
                    else if (m_timeGatewayClient.State != CommunicationState.Opened && m_timeGatewayClient.State != CommunicationState.Created)
                    {
                        m_timeGatewayClient = new TimeGatewayClient();
                    }
                    ArrayList sharesArray = null;
                    bool gotShares = m_timeGatewayClient.GetNetShares("127.0.0.1", ref sharesArray, ref traceError);
                    if (gotShares)
                    {
                        shares = new SortedList(StringComparer.InvariantCultureIgnoreCase, sharesArray.Count / 2);
                        string share = null;
                        uint index = 0;
                        foreach (string line in sharesArray)
                        {
                            if (index % 2 == 0)
                            {
                                share = line;
                            }
                            else
                            {
                                shares.Add(share, line);
                            }
                            index++;
                        }
                    }
                }
                catch (System.TimeoutException e)
                {
                    traceError = e.Message;
                    stackTrace = e.StackTrace;
                    userError = String.Format(s_resources.GetString("TimeInformationTimeout"), m_timeGatewayClient.InnerChannel.OperationTimeout.ToString());
                }
                catch (System.ServiceModel.CommunicationException e)
                {
                    progressiveRetryCount += 1;
                    if (progressiveRetryCount == 2)
                    {
                        traceError = e.Message;
                        stackTrace = e.StackTrace;
                        userError = s_resources.GetString("CannotContact");
                    }
                    else
                    {
                        retry = true;
                    }
                }
                catch (Exception e)
                {
                    traceError = e.Message;
                    stackTrace = e.StackTrace;
                }
            }

            if (traceError != null)
            {
                if (m_timeGatewayClient.State != CommunicationState.Opened && m_timeGatewayClient.State != CommunicationState.Created)
                {
                    m_timeGatewayClient.Abort();
                }
                if (userError != null)
                {
                    messagePublisher.Publish(userError, true);
                }
                else if (traceError != null)
                {
                    messagePublisher.Publish(traceError, true);
                }
                m_tracer.Log(String.Format(s_resources.GetString("LogGetNetSharesFail"), traceError), stackTrace, Tracer.TraceType.Error);

                return false;
            }
            return true;
        }

        public ActivationState GetActivationState(ref TimeTravelerBar timeTravelerBar, int timeValue, MessagePublisher messagePublisher)
        {
            string traceError = null;
            string userError = null;
            string stackTrace = "";
            ActivationState activationState = ActivationState.Unknown;

            bool retry = true;
            int progressiveRetryCount = 0;
            TimeSpan timeout = new TimeSpan(0, 0, 10);
            while (retry)
            {
                try
                {
                    retry = false;
                    if (m_timeGatewayClient == null)
                    {
                        m_timeGatewayClient = new TimeGatewayClient();
                    }
                    else if (m_timeGatewayClient.State != CommunicationState.Opened && m_timeGatewayClient.State != CommunicationState.Created)
                    {
                        m_timeGatewayClient = new TimeGatewayClient();
                    }
                    timeout = m_timeGatewayClient.InnerChannel.OperationTimeout;
                    m_timeGatewayClient.InnerChannel.OperationTimeout = new TimeSpan(0, 0, 30);
                    m_timeGatewayClient.GetActivationState(ref activationState, ref traceError);
                }
                catch (System.TimeoutException e)
                {
                    traceError = e.Message;
                    stackTrace = e.StackTrace;
                    userError = String.Format(s_resources.GetString("TimeInformationTimeout"), m_timeGatewayClient.InnerChannel.OperationTimeout.ToString());
                }
                catch (System.ServiceModel.CommunicationException e)
                {
                    progressiveRetryCount += 1;
                    if (progressiveRetryCount == 2)
                    {
                        traceError = e.Message;
                        stackTrace = e.StackTrace;
                        userError = s_resources.GetString("CannotContact");
                    }
                    else
                    {
                        retry = true;
                    }
                }
                catch (Exception e)
                {
                    traceError = e.Message;
                    stackTrace = e.StackTrace;
                }
            }
            m_timeGatewayClient.InnerChannel.OperationTimeout = timeout;

            if (traceError != null)
            {
                if (m_timeGatewayClient.State != CommunicationState.Opened && m_timeGatewayClient.State != CommunicationState.Created)
                {
                    m_timeGatewayClient.Abort();

                    timeTravelerBar.TimeValue = timeValue;
                }
                if (userError != null)
                {
                    messagePublisher.Publish(userError, true);
                }
                else if (traceError != null)
                {
                    messagePublisher.Publish(traceError, true);
                }
                m_tracer.Log(String.Format(s_resources.GetString("LogGetActivationStateFail"), traceError), stackTrace, Tracer.TraceType.Error);
            }

            return activationState;
        }

        public void Activate(string email, string productKey, MessagePublisher messagePublisher)
        {
            string traceError = null;
            string userError = null;
            string stackTrace = "";

            bool retry = true;
            int progressiveRetryCount = 0;
            TimeSpan timeout = new TimeSpan(0, 0, 10);
            while (retry)
            {
                try
                {
                    retry = false;
                    if (m_timeGatewayClient == null)
                    {
                        m_timeGatewayClient = new TimeGatewayClient();
                    }
                    else if (m_timeGatewayClient.State != CommunicationState.Opened && m_timeGatewayClient.State != CommunicationState.Created)
                    {
                        m_timeGatewayClient = new TimeGatewayClient();
                    }
                    timeout = m_timeGatewayClient.InnerChannel.OperationTimeout;
                    m_timeGatewayClient.InnerChannel.OperationTimeout = new TimeSpan(0, 0, 30);

                    m_timeGatewayClient.Activate(email, productKey, ref traceError);
                }
                catch (TimeoutException e)
                {
                    traceError = e.Message;
                    stackTrace = e.StackTrace;
                    userError = String.Format(s_resources.GetString("TimeInformationTimeout"), m_timeGatewayClient.InnerChannel.OperationTimeout.ToString());
                }
                catch (CommunicationException e)
                {
                    progressiveRetryCount += 1;
                    if (progressiveRetryCount == 2)
                    {
                        traceError = e.Message;
                        stackTrace = e.StackTrace;
                        userError = s_resources.GetString("CannotContact");
                    }
                    else
                    {
                        retry = true;
                    }
                }
                catch (Exception e)
                {
                    traceError = e.Message;
                    stackTrace = e.StackTrace;
                }
            }
            m_timeGatewayClient.InnerChannel.OperationTimeout = timeout;

            if (traceError != null)
            {
                if (m_timeGatewayClient.State != CommunicationState.Opened && m_timeGatewayClient.State != CommunicationState.Created)
                {
                    m_timeGatewayClient.Abort();
                }
                m_tracer.Log(String.Format(s_resources.GetString("LogActivateFail"), traceError), stackTrace, Tracer.TraceType.Error);
                if (userError != null)
                {
                    messagePublisher.Publish(userError, true);
                    throw new Exception(userError);
                }
                else if (traceError != null)
                {
                    messagePublisher.Publish(traceError, true);
                    throw new Exception(traceError);
                }
            }
        }

        public void Deactivate(string email, string productKey, MessagePublisher messagePublisher)
        {
            string traceError = null;
            string userError = null;
            string stackTrace = "";

            bool retry = true;
            int progressiveRetryCount = 0;
            TimeSpan timeout = new TimeSpan(0, 0, 10);
            while (retry)
            {
                try
                {
                    retry = false;
                    if (m_timeGatewayClient == null)
                    {
                        m_timeGatewayClient = new TimeGatewayClient();
                    }
                    else if (m_timeGatewayClient.State != CommunicationState.Opened && m_timeGatewayClient.State != CommunicationState.Created)
                    {
                        m_timeGatewayClient = new TimeGatewayClient();
                    }
                    timeout = m_timeGatewayClient.InnerChannel.OperationTimeout;
                    m_timeGatewayClient.InnerChannel.OperationTimeout = new TimeSpan(0, 0, 30);

                    m_timeGatewayClient.Deactivate(email, productKey, ref traceError);
                }
                catch (TimeoutException e)
                {
                    traceError = e.Message;
                    stackTrace = e.StackTrace;
                    userError = String.Format(s_resources.GetString("TimeInformationTimeout"), m_timeGatewayClient.InnerChannel.OperationTimeout.ToString());
                }
                catch (CommunicationException e)
                {
                    progressiveRetryCount += 1;
                    if (progressiveRetryCount == 2)
                    {
                        traceError = e.Message;
                        stackTrace = e.StackTrace;
                        userError = s_resources.GetString("CannotContact");
                    }
                    else
                    {
                        retry = true;
                    }
                }
                catch (Exception e)
                {
                    traceError = e.Message;
                    stackTrace = e.StackTrace;
                }
            }
            m_timeGatewayClient.InnerChannel.OperationTimeout = timeout;

            if (traceError != null)
            {
                if (m_timeGatewayClient.State != CommunicationState.Opened && m_timeGatewayClient.State != CommunicationState.Created)
                {
                    m_timeGatewayClient.Abort();
                }
                m_tracer.Log(String.Format(s_resources.GetString("LogDeactivateFail"), traceError), stackTrace, Tracer.TraceType.Error);
                if (userError != null)
                {
                    messagePublisher.Publish(userError, true);
                    throw new Exception(userError);
                }
                else if (traceError != null)
                {
                    messagePublisher.Publish(traceError, true);
                    throw new Exception(traceError);
                }
            }
        }

        public void GetInformation(InformationType type, out string information, MessagePublisher messagePublisher)
        {
            information = "";

            string traceError = null;
            string userError = null;
            string stackTrace = "";

            bool retry = true;
            int progressiveRetryCount = 0;
            while (retry)
            {
                try
                {
                    retry = false;
                    if (m_timeGatewayClient == null)
                    {
                        m_timeGatewayClient = new TimeGatewayClient();
                    }
                    else if (m_timeGatewayClient.State != System.ServiceModel.CommunicationState.Opened && m_timeGatewayClient.State != System.ServiceModel.CommunicationState.Created)
                    {
                        m_timeGatewayClient = new TimeGatewayClient();
                    }
                    switch (type)
                    {
                        case InformationType.ProductKey:
                            m_timeGatewayClient.GetProductKey(ref information, ref traceError);
                            break;
                        case InformationType.EmailAddress:
                            m_timeGatewayClient.GetEmailAddress(ref information, ref traceError);
                            break;
                    }
                }
                catch (TimeoutException e)
                {
                    traceError = e.Message;
                    stackTrace = e.StackTrace;
                    userError = String.Format(s_resources.GetString("TimeInformationTimeout"), m_timeGatewayClient.InnerChannel.OperationTimeout.ToString());
                }
                catch (CommunicationException e)
                {
                    progressiveRetryCount += 1;
                    if (progressiveRetryCount == 2)
                    {
                        traceError = e.Message;
                        stackTrace = e.StackTrace;
                        userError = s_resources.GetString("CannotContact");
                    }
                    else
                    {
                        retry = true;
                    }
                }
                catch (Exception e)
                {
                    traceError = e.Message;
                    stackTrace = e.StackTrace;
                }
            }

            if (traceError != null)
            {
                if (m_timeGatewayClient.State != CommunicationState.Opened && m_timeGatewayClient.State != CommunicationState.Created)
                {
                    m_timeGatewayClient.Abort();
                }
                if (userError != null)
                {
                    messagePublisher.Publish(userError, true);
                }
                else if (traceError != null)
                {
                    messagePublisher.Publish(traceError, true);
                }
                m_tracer.Log(String.Format(s_resources.GetString("LogGetInformationFail"), traceError), stackTrace, Tracer.TraceType.Error);
                throw new Exception(traceError);
            }
        }
        
#endregion
#region TimeGatewayAgent
        public bool GetSnapshotInformation(ref VolumeInformation volume, ref SnapshotInformation[] snapshotInformation, MessagePublisher messagePublisher)
        {
            string traceError = null;
            string userError = null;
            string stackTrace = "";

            bool success = false;

            bool retry = true;
            int progressiveRetryCount = 0;
            snapshotInformation = null;
            while (retry)
            {
                try
                {
                    retry = false;
                    if (m_timeGatewayClient.State != System.ServiceModel.CommunicationState.Opened && m_timeGatewayClient.State != System.ServiceModel.CommunicationState.Created)
                    {
                        m_timeGatewayClient = new TimeGatewayClient();
                    }
                    WcfSnapshotInformation[] wcfSnapshotInformation = null;

                    success = m_timeGatewayClient.GetVolumeSnapshots(volume.m_name, ref wcfSnapshotInformation, ref traceError);

                    if (wcfSnapshotInformation != null)
                    {
                        snapshotInformation = new SnapshotInformation[wcfSnapshotInformation.Length];

                        for (uint index = 0; index < wcfSnapshotInformation.Length; index++)
                        {
                            snapshotInformation[index].m_snapshotId = wcfSnapshotInformation[index].m_snapshotId;
                            snapshotInformation[index].m_time = DateTime.FromFileTime(wcfSnapshotInformation[index].m_time);
                            snapshotInformation[index].m_attributes = wcfSnapshotInformation[index].m_attributes;
                        }
                    }
                }
                catch (TimeoutException e)
                {
                    traceError = e.Message;
                    stackTrace = e.StackTrace;
                    userError = String.Format(s_resources.GetString("TimeInformationTimeout"), m_timeGatewayClient.InnerChannel.OperationTimeout.ToString());
                }
                catch (CommunicationException e)
                {
                    progressiveRetryCount += 1;
                    if (progressiveRetryCount == 2)
                    {
                        traceError = e.Message;
                        stackTrace = e.StackTrace;
                        userError = s_resources.GetString("CannotContact");
                    }
                    else
                    {
                        retry = true;
                    }
                }
                catch (Exception e)
                {
                    traceError = e.Message;
                    stackTrace = e.StackTrace;
                }
            }

            if (userError != null)
            {
                messagePublisher.Publish(userError, true);
            }
            else if (traceError != null)
            {
                messagePublisher.Publish(traceError, true);
            }

            if (!success)
            {
                if (m_timeGatewayClient.State != System.ServiceModel.CommunicationState.Opened && m_timeGatewayClient.State != System.ServiceModel.CommunicationState.Created)
                {
                    m_timeGatewayClient.Abort();
                }
                if (traceError != null)
                {
                    m_tracer.Log(String.Format(s_resources.GetString("LogGetSnapshotInformationFail"), traceError), stackTrace, Tracer.TraceType.Error);
                }
                return false;
            }
            return true;
        }

        public bool PopulateVolumes(ref VolumeInformation[] volumes, MessagePublisher messagePublisher, out bool messagePublished)
        {
            messagePublished = false;

            string traceError = null;
            string userError = null;
            string stackTrace = "";

            bool success = false;

            bool retry = true;
            int progressiveRetryCount = 0;
            while (retry)
            {
                try
                {
                    retry = false;
                    if (m_timeGatewayClient.State != System.ServiceModel.CommunicationState.Opened && m_timeGatewayClient.State != System.ServiceModel.CommunicationState.Created)
                    {
                        m_timeGatewayClient = new TimeGatewayClient();
                    }
                    VolumeInformation[] volumeInformation = null;
                    success = m_timeGatewayClient.GetVolumeInformation(ref volumeInformation, ref traceError);

                    if (success)
                    {
                        volumes = volumeInformation;
                    }
                }
                catch (TimeoutException e)
                {
                    traceError = e.Message;
                    stackTrace = e.StackTrace;
                    userError = String.Format(s_resources.GetString("TimeInformationTimeout"), m_timeGatewayClient.InnerChannel.OperationTimeout.ToString());
                }
                catch (CommunicationException e)
                {
                    progressiveRetryCount += 1;
                    if (progressiveRetryCount == 2)
                    {
                        traceError = e.Message;
                        stackTrace = e.StackTrace;
                        userError = s_resources.GetString("CannotContact");
                    }
                    else
                    {
                        retry = true;
                    }
                }
                catch (Exception e)
                {
                    traceError = e.Message;
                    stackTrace = e.StackTrace;
                }
            }

            if (userError != null)
            {
                messagePublisher.Publish(userError, true);
                messagePublished = true;
            }
            else if (traceError != null)
            {
                if (volumes == null || volumes.Length == 0)
                {
                    messagePublisher.Publish(traceError, true);
                    messagePublished = true;
                }
                else
                {
                    messagePublisher.Publish(String.Format(s_resources.GetString("VolumesAndError"), volumes.Length.ToString(),
                                                               traceError), true);
                    messagePublished = true;
                }
            }

            if (!success)
            {
                if (m_timeGatewayClient.State != System.ServiceModel.CommunicationState.Opened && m_timeGatewayClient.State != System.ServiceModel.CommunicationState.Created)
                {
                    m_timeGatewayClient.Abort();
                }
                if (traceError != null)
                {
                    m_tracer.Log(String.Format(s_resources.GetString("LogGetVolumeInformationFail"), traceError), stackTrace, Tracer.TraceType.Error);
                }
                return false;
            }
            return true;
        }

        public bool SetMaxDiffArea(string volumeName, string diffAreaName, Int64 newSize, out string errorMessage)
        {
            errorMessage = null;

            string userError = null;
            string stackTrace = "";

            bool retry = true;
            int progressiveRetryCount = 0;
            while (retry)
            {
                try
                {
                    retry = false;
                    if (m_timeGatewayClient.State != System.ServiceModel.CommunicationState.Opened && m_timeGatewayClient.State != System.ServiceModel.CommunicationState.Created)
                    {
                        m_timeGatewayClient = new TimeGatewayClient();
                    }

                    m_timeGatewayClient.SetVolumeDiffAreaSize(volumeName, diffAreaName, newSize, ref errorMessage);
                }
                catch (System.TimeoutException e)
                {
                    errorMessage = e.Message;
                    stackTrace = e.StackTrace;
                    userError = String.Format(s_resources.GetString("TimeInformationTimeout"), m_timeGatewayClient.InnerChannel.OperationTimeout.ToString());
                }
                catch (System.ServiceModel.CommunicationException e)
                {
                    progressiveRetryCount += 1;
                    if (progressiveRetryCount == 2)
                    {
                        errorMessage = e.Message;
                        stackTrace = e.StackTrace;
                        userError = s_resources.GetString("CannotContact");
                    }
                    else
                    {
                        retry = true;
                    }
                }
                catch (Exception e)
                {
                    errorMessage = e.Message;
                    stackTrace = e.StackTrace;
                }
            }

            if (errorMessage != null)
            {
                if (m_timeGatewayClient.State != System.ServiceModel.CommunicationState.Opened && m_timeGatewayClient.State != System.ServiceModel.CommunicationState.Created)
                {
                    m_timeGatewayClient.Abort();
                }
                m_tracer.Log(String.Format(s_resources.GetString("LogSetVolumeDiffAreaFail"), errorMessage), stackTrace, Tracer.TraceType.Error);
                if (userError != null)
                {
                    errorMessage = userError;
                }
                return false;
            }
            return true;
        }

        public bool CreateSnapshot(string volumeName, ref string errorMessage)
        {
            errorMessage = null;

            string userError = null;
            string stackTrace = "";

            bool retry = true;
            int progressiveRetryCount = 0;
            TimeSpan timeout = new TimeSpan(0, 0, 10);

            while (retry)
            {
                try
                {
                    retry = false;
                    if (m_timeGatewayClient.State != System.ServiceModel.CommunicationState.Opened && m_timeGatewayClient.State != System.ServiceModel.CommunicationState.Created)
                    {
                        m_timeGatewayClient = new TimeGatewayClient();
                    }
                    timeout = m_timeGatewayClient.InnerChannel.OperationTimeout;
                    m_timeGatewayClient.InnerChannel.OperationTimeout = new TimeSpan(0, 0, 10);

                    m_timeGatewayClient.CreateSnapshot(volumeName, ref errorMessage);
                }
                catch (System.TimeoutException e)
                {
                    errorMessage = e.Message;
                    stackTrace = e.StackTrace;
                    userError = String.Format(s_resources.GetString("TimeInformationTimeout"), m_timeGatewayClient.InnerChannel.OperationTimeout.ToString());
                }
                catch (System.ServiceModel.CommunicationException e)
                {
                    progressiveRetryCount += 1;
                    if (progressiveRetryCount == 2)
                    {
                        errorMessage = e.Message;
                        stackTrace = e.StackTrace;
                        userError = s_resources.GetString("CannotContact");
                    }
                    else
                    {
                        retry = true;
                    }
                }
                catch (Exception e)
                {
                    errorMessage = e.Message;
                    stackTrace = e.StackTrace;
                }
            }
            m_timeGatewayClient.InnerChannel.OperationTimeout = timeout;

            if (errorMessage != null)
            {
                if (m_timeGatewayClient.State != System.ServiceModel.CommunicationState.Opened && m_timeGatewayClient.State != System.ServiceModel.CommunicationState.Created)
                {
                    m_timeGatewayClient.Abort();
                }
                m_tracer.Log(String.Format(s_resources.GetString("LogCreateSnapshotFail"), errorMessage), stackTrace, Tracer.TraceType.Error);
                if (userError != null)
                {
                    errorMessage = userError;
                }
                return false;
            }
            return true;
        }

        public bool DeleteSnapshot(string snapshotId, ref uint nbDeletedSnapshots, ref string errorMessage)
        {
            errorMessage = null;

            string userError = null;
            string stackTrace = "";

            bool retry = true;
            int progressiveRetryCount = 0;
            while (retry)
            {
                try
                {
                    retry = false;
                    if (m_timeGatewayClient.State != System.ServiceModel.CommunicationState.Opened && m_timeGatewayClient.State != System.ServiceModel.CommunicationState.Created)
                    {
                        m_timeGatewayClient = new TimeGatewayClient();
                    }

                    m_timeGatewayClient.DeleteSnapshot(snapshotId, ref nbDeletedSnapshots, ref errorMessage);
                }
                catch (System.TimeoutException e)
                {
                    errorMessage = e.Message;
                    stackTrace = e.StackTrace;
                    userError = String.Format(s_resources.GetString("TimeInformationTimeout"), m_timeGatewayClient.InnerChannel.OperationTimeout.ToString());
                }
                catch (System.ServiceModel.CommunicationException e)
                {
                    progressiveRetryCount += 1;
                    if (progressiveRetryCount == 2)
                    {
                        errorMessage = e.Message;
                        stackTrace = e.StackTrace;
                        userError = s_resources.GetString("CannotContact");
                    }
                    else
                    {
                        retry = true;
                    }
                }
                catch (Exception e)
                {
                    errorMessage = e.Message;
                    stackTrace = e.StackTrace;
                }
            }

            if (errorMessage != null)
            {
                if (m_timeGatewayClient.State != System.ServiceModel.CommunicationState.Opened && m_timeGatewayClient.State != System.ServiceModel.CommunicationState.Created)
                {
                    m_timeGatewayClient.Abort();
                }
                m_tracer.Log(String.Format(s_resources.GetString("LogDeleteSnapshotFail"), errorMessage), stackTrace, Tracer.TraceType.Error);
                if (userError != null)
                {
                    errorMessage = userError;
                }
                return false;
            }
            return true;
        }

        public bool GetVolumeSchedule(string volumeName, out VolumeSchedule volumeSchedule, out bool scheduleFound, MessagePublisher messagePublisher)
        {
            scheduleFound = false;
            volumeSchedule = new VolumeSchedule();
            string traceError = null;
            string userError = null;
            string stackTrace = "";

            bool retry = true;
            int progressiveRetryCount = 0;
            while (retry)
            {
                try
                {
                    retry = false;
                    if (m_timeGatewayClient.State != System.ServiceModel.CommunicationState.Opened && m_timeGatewayClient.State != System.ServiceModel.CommunicationState.Created)
                    {
                        m_timeGatewayClient = new TimeGatewayClient();
                    }
                    scheduleFound = m_timeGatewayClient.GetVolumeSchedule(out volumeSchedule, volumeName, ref traceError);
                }
                catch (TimeoutException e)
                {
                    traceError = e.Message;
                    stackTrace = e.StackTrace;
                    userError = String.Format(s_resources.GetString("TimeInformationTimeout"), m_timeGatewayClient.InnerChannel.OperationTimeout.ToString());
                }
                catch (CommunicationException e)
                {
                    progressiveRetryCount += 1;
                    if (progressiveRetryCount == 2)
                    {
                        traceError = e.Message;
                        stackTrace = e.StackTrace;
                        userError = s_resources.GetString("CannotContact");
                    }
                    else
                    {
                        retry = true;
                    }
                }
                catch (Exception e)
                {
                    traceError = e.Message;
                    stackTrace = e.StackTrace;
                }
            }

            if (traceError != null)
            {
                if (m_timeGatewayClient.State != CommunicationState.Opened && m_timeGatewayClient.State != CommunicationState.Created)
                {
                    m_timeGatewayClient.Abort();
                }
                if (userError != null)
                {
                    messagePublisher.Publish(userError, true);
                }
                else if (traceError != null)
                {
                    messagePublisher.Publish(traceError, true);
                }
                m_tracer.Log(String.Format(s_resources.GetString("LogGetVolumeScheduleFail"), traceError), stackTrace, Tracer.TraceType.Error);

                return false;
            }
            return true;
        }

        public bool RemoveVolumeSchedule(string name, MessagePublisher messagePublisher)
        {
            string traceError = null;
            string userError = null;
            string stackTrace = "";

            bool retry = true;
            int progressiveRetryCount = 0;
            bool result = false;

            while (retry)
            {
                try
                {
                    retry = false;
                    if (m_timeGatewayClient.State != System.ServiceModel.CommunicationState.Opened && m_timeGatewayClient.State != System.ServiceModel.CommunicationState.Created)
                    {
                        m_timeGatewayClient = new TimeGatewayClient();
                    }
                    result = m_timeGatewayClient.RemoveVolumeSchedule(name, ref traceError);
                }
                catch (TimeoutException e)
                {
                    traceError = e.Message;
                    stackTrace = e.StackTrace;
                    userError = String.Format(s_resources.GetString("TimeInformationTimeout"), m_timeGatewayClient.InnerChannel.OperationTimeout.ToString());
                }
                catch (CommunicationException e)
                {
                    progressiveRetryCount += 1;
                    if (progressiveRetryCount == 2)
                    {
                        traceError = e.Message;
                        stackTrace = e.StackTrace;
                        userError = s_resources.GetString("CannotContact");
                    }
                    else
                    {
                        retry = true;
                    }
                }
                catch (Exception e)
                {
                    traceError = e.Message;
                    stackTrace = e.StackTrace;
                }
            }

            if (traceError != null || false == result)
            {
                if (m_timeGatewayClient.State != System.ServiceModel.CommunicationState.Opened && m_timeGatewayClient.State != System.ServiceModel.CommunicationState.Created)
                {
                    m_timeGatewayClient.Abort();
                }
                if (userError != null)
                {
                    messagePublisher.Publish(userError, true);
                }
                else if (traceError != null)
                {
                    messagePublisher.Publish(traceError, true);
                }
                m_tracer.Log(String.Format(s_resources.GetString("LogRemoveVolumeScheduleFail"), traceError), stackTrace, Tracer.TraceType.Error);

                return false;
            }

            return true;
        }

        public bool AddVolumeSchedule(string volumeName, ref VolumeSchedule volumeSchedule, MessagePublisher messagePublisher)
        {
            string traceError = null;
            string userError = null;
            string stackTrace = "";

            bool retry = true;
            int progressiveRetryCount = 0;
            TimeSpan timeout = new TimeSpan(0, 0, 10);
            bool result = false;

            while (retry)
            {
                try
                {
                    retry = false;
                    if (m_timeGatewayClient.State != System.ServiceModel.CommunicationState.Opened && m_timeGatewayClient.State != System.ServiceModel.CommunicationState.Created)
                    {
                        m_timeGatewayClient = new TimeGatewayClient();
                    }
                    timeout = m_timeGatewayClient.InnerChannel.OperationTimeout;
                    m_timeGatewayClient.InnerChannel.OperationTimeout = new TimeSpan(0, 0, 15);

                    result = m_timeGatewayClient.AddVolumeSchedule(volumeName, ref volumeSchedule, ref traceError);
                }
                catch (TimeoutException e)
                {
                    traceError = e.Message;
                    stackTrace = e.StackTrace;
                    userError = String.Format(s_resources.GetString("TimeInformationTimeout"), m_timeGatewayClient.InnerChannel.OperationTimeout.ToString());
                }
                catch (CommunicationException e)
                {
                    progressiveRetryCount += 1;
                    if (progressiveRetryCount == 2)
                    {
                        traceError = e.Message;
                        stackTrace = e.StackTrace;
                        userError = s_resources.GetString("CannotContact");
                    }
                    else
                    {
                        retry = true;
                    }
                }
                catch (Exception e)
                {
                    traceError = e.Message;
                    stackTrace = e.StackTrace;
                }
            }
            m_timeGatewayClient.InnerChannel.OperationTimeout = timeout;

            if (traceError != null || false == result)
            {
                if (m_timeGatewayClient.State != System.ServiceModel.CommunicationState.Opened && m_timeGatewayClient.State != System.ServiceModel.CommunicationState.Created)
                {
                    m_timeGatewayClient.Abort();
                }
                if (userError != null)
                {
                    messagePublisher.Publish(userError, true);
                }
                else if (traceError != null)
                {
                    messagePublisher.Publish(traceError, true);
                }
                m_tracer.Log(String.Format(s_resources.GetString("LogAddVolumeScheduleFail"), traceError), stackTrace, Tracer.TraceType.Error);

                return false;
            }

            return true;
        }

#endregion
    }
}
#endif // CLUSTEREDFILESERVER
