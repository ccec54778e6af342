/*
 * Front end over the gateway client. Each public method builds one command with its arguments and
 * timeout, runs it through RemoteOperation, and copies the command's results and error text into
 * its own return values. RemoteOperation owns the single shared client: it replaces a client that
 * is no longer Opened or Created, applies the command's timeout and restores the default
 * afterwards, and retries as the command's handlers decide. On failure it aborts a broken client,
 * publishes, traces and writes an event log entry. Most methods report failure as a return value;
 * Activate, Deactivate and GetInformation throw instead.
 */
using System;
using System.Text;
using System.Diagnostics;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;
using System.ServiceModel;
using System.IO;
using TimeInformation;


namespace TimeTraveler
{
    public class TimeGateway
    {
        private TimeGatewayClient m_timeGatewayClient;
        /// <summary>
        /// Passed to each failed command's TraceError, and set back to DateTime.MinValue after
        /// every successful GetPointsInTime.
        /// </summary>
        private DateTime m_lastReport = DateTime.MinValue;

        private static System.ComponentModel.ComponentResourceManager s_resources = new System.ComponentModel.ComponentResourceManager(typeof(TimeGateway));

        public TimeGateway()
        {
            // The new client starts in the Created state, which RemoteOperation accepts without
            // building another one.
            m_timeGatewayClient = new TimeGatewayClient();
        }

        public void Close()
        {
            // After this the client is Closed, so the next RemoteOperation aborts it and creates a
            // fresh one rather than using it.
            m_timeGatewayClient.Close();
        }

        public string GetMountPoint(ITime time, int timeValue, MessagePublisher messagePublisher)
        {
            GetMountPointCommand getMountPointCommand = new GetMountPointCommand(time, timeValue, messagePublisher);

            if (RemoteOperation(getMountPointCommand))
            {
                if (getMountPointCommand.MountPoint != null)
                {
                    // Backslashes become forward slashes, so X\a\b turns into X/a/b. Null is
                    // returned when the run fails or no mount point came back.
                    return getMountPointCommand.MountPoint.Replace('\\', '/');
                }
            }
            return null;
        }

        public void DeleteMountPoint()
        {
            DeleteMountPointCommand deleteMountPointCommand = new DeleteMountPointCommand();
            // The result is ignored; a failure is only traced and logged, since this command
            // publishes nothing.
            RemoteOperation(deleteMountPointCommand);
        }

        public bool GetPointsInTime(System.String drive, ref System.Collections.ArrayList pointsInTime, MessagePublisher messagePublisher, bool publishMessage)
        {
            Trace.TraceInformation("Entering TimeGateway.GetPointsInTime");
            bool result = false;
            try
            {
                // A null or empty drive skips the service call and reports success, leaving
                // pointsInTime as it was.
                if (drive == null || drive.Length == 0)
                {
                    // We're initializing
                    return true;
                }

                GetPointsInTimeCommand getPointsInTimeCommand = new GetPointsInTimeCommand(drive, publishMessage, messagePublisher);
                result = RemoteOperation(getPointsInTimeCommand);
                // Copied whether or not the run succeeded, so on a failure the caller may receive
                // whatever the client filled in, or null.
                pointsInTime = getPointsInTimeCommand.PointsInTime;

                if (result)
                {
                    // reset the lastreport variable, so that we will be able to generate a trace if 
                    // we have a problem the next time.
                    m_lastReport = DateTime.MinValue;
                }
            }
            finally
            {
                Trace.TraceInformation("Exiting TimeGateway.GetPointsInTime");
            }
            return result;
        }

        public bool MountPointInTime(int index, string drive, System.Collections.ArrayList pointsInTime, ITimeTraveler timeTraveler, ref string mountPoint, MessagePublisher messagePublisher, bool publish)
        {
            // index must be valid for pointsInTime and that element must be a DateTime; otherwise
            // this line throws before any remote call is made.
            MountPointInTimeCommand mountPointInTimeCommand = new MountPointInTimeCommand(messagePublisher, drive, (DateTime)pointsInTime[index], timeTraveler, publish);

            bool result = RemoteOperation(mountPointInTimeCommand);

            if (result)
            {
                string computerName = SystemInformation.ComputerName;
                // Every occurrence of localhost in the returned path is replaced with this
                // machine's name, so on a computer named PC1, \\localhost\share becomes
                // \\PC1\share.
                mountPoint = mountPointInTimeCommand.MountPoint.Replace("localhost", computerName);
            }

            return result;
        }

        public bool GetNetShares(ref System.Collections.SortedList shares, MessagePublisher messagePublisher)
        {
            GetNetSharesCommand getNetSharesCommand = new GetNetSharesCommand(messagePublisher);
            bool result = RemoteOperation(getNetSharesCommand);
            // The shares are copied from the command whatever the result.
            shares = getNetSharesCommand.Shares;
            return result;
        }

        public ZenbeRix.ActivationState GetActivationState(ITime ITime, int timeValue, MessagePublisher messagePublisher, out DateTime expirationTime)
        {
            // A 30-second timeout applies to this call only; RemoteOperation puts the default back
            // afterwards.
            GetActivationStateCommand getActivationState = new GetActivationStateCommand(new TimeSpan(0, 0, 30),
                                                                                         messagePublisher,
                                                                                         ITime,
                                                                                         timeValue);
            // The result is ignored, so after a failure the caller receives whatever the command
            // holds: DateTime.MinValue for the expiration unless the client set it.
            RemoteOperation(getActivationState);
            expirationTime = getActivationState.ExpirationTime;
            return getActivationState.State;
        }

        public void Activate(string email, string productKey, MessagePublisher messagePublisher)
        {
            Activation(ActivationCommand.Type.Activation, email, productKey, messagePublisher, "LogActivateFail");
        }

        public void Deactivate(string email, string productKey, MessagePublisher messagePublisher)
        {
            Activation(ActivationCommand.Type.Deactivation, email, productKey, messagePublisher, "LogDeactivateFail");
        }

        /// <summary>
        /// Turns a failed run into an exception, preferring the user text over the raw error text.
        /// RemoteOperation has already run the command's publish and trace steps by then.
        /// </summary>
        private void Activation(ActivationCommand.Type type, string email, string productKey, MessagePublisher messagePublisher, string resourceName)
        {
            ActivationCommand activationCommand = new ActivationCommand(new TimeSpan(0, 0, 30), messagePublisher, resourceName, type, email, productKey);

            if (!RemoteOperation(activationCommand))
            {
                // Activation commands need to be wrapped inside try/catch
                // because they are called from the manager;
                // Message will be proposed later          
                if (activationCommand.UserMessage != null)
                {
                    throw new Exception(activationCommand.UserMessage);
                }
                throw new Exception(activationCommand.ErrorMessage);
            }
        }

        public void GetInformation(InformationType type, out String information, MessagePublisher messagePublisher)
        {
            GetInformationCommand getInformationCommand = new GetInformationCommand(messagePublisher, type);
            information = "";
            if (!RemoteOperation(getInformationCommand))
            {
                // The thrown exception carries only the raw error text, never the user text.
                throw new System.Exception(getInformationCommand.ErrorMessage);
            }

            information = getInformationCommand.Information;
        }

        public bool GetSnapshotInformation(ref VolumeInformation volume,
                                           out SnapshotInformation[] snapshotInformation,
                                           MessagePublisher publisher)
        {
            string errorMessage = null;
            // Both short overloads lead into the four-argument one: this one discards the error
            // text, and the next one passes no publisher.
            return GetSnapshotInformation(ref volume, out snapshotInformation, publisher, out errorMessage);
        }

        public bool GetSnapshotInformation(ref VolumeInformation volume,
                                           out SnapshotInformation[] snapshotInformation,
                                           out string errorMessage)
        {
            return GetSnapshotInformation(ref volume, out snapshotInformation, null, out errorMessage);
        }

        public bool GetSnapshotInformation(ref VolumeInformation volume,
                                           out SnapshotInformation[] snapshotInformation,
                                           MessagePublisher publisher,
                                           out string errorMessage)
        {
            errorMessage = null;
            // Only the volume's name is sent; the volume itself is not changed here.
            GetSnapshotInformationCommand getSnapshotInformation = new GetSnapshotInformationCommand(publisher, volume.m_name);

            bool result = RemoteOperation(getSnapshotInformation);

            snapshotInformation = null;
            // Snapshots are copied whenever the command holds any, even after a failed run;
            // otherwise the output stays null.
            if (getSnapshotInformation.Snapshots != null)
            {
                snapshotInformation = new SnapshotInformation[getSnapshotInformation.Snapshots.Length];
                for (uint index = 0; index < getSnapshotInformation.Snapshots.Length; index++)
                {
                    snapshotInformation[index].m_snapshotId = getSnapshotInformation.Snapshots[index].m_snapshotId;
                    // The service's file time is converted to local time by DateTime.FromFileTime.
                    snapshotInformation[index].m_time = DateTime.FromFileTime(getSnapshotInformation.Snapshots[index].m_time);
                    snapshotInformation[index].m_size = getSnapshotInformation.Snapshots[index].m_size;
                    snapshotInformation[index].m_attributes = getSnapshotInformation.Snapshots[index].m_attributes;
                    // The service's trigger value is cast straight into the local enum, so both
                    // must use the same numbering.
                    snapshotInformation[index].m_triggerType = (SnapshotInformation.TriggerType)getSnapshotInformation.Snapshots[index].m_triggerType;
                    snapshotInformation[index].m_rule = getSnapshotInformation.Snapshots[index].m_rule;
                    snapshotInformation[index].m_sequenceNumber = getSnapshotInformation.Snapshots[index].m_sequenceNumber;
                }
            }
            // The error text is returned whether or not the run failed.
            errorMessage = getSnapshotInformation.ErrorMessage;
            return result;
        }

        public bool PopulateVolumes(ref TimeInformation.VolumeInformation[] volumes, MessagePublisher messagePublisher, out bool messagePublished)
        {
            GetVolumeInformationCommand getVolumeInformationCommand = new GetVolumeInformationCommand(messagePublisher);
            bool result = RemoteOperation(getVolumeInformationCommand);
            volumes = getVolumeInformationCommand.Volumes;
            // Tells the caller whether the command already showed a message, so that it can avoid
            // showing another.
            messagePublished = getVolumeInformationCommand.MessagePublished;
            return result;
        }

        public bool SetMaxDiffArea(String volumeName, String diffAreaName, Int64 newSize, out string errorMessage)
        {
            errorMessage = null;
            SetMaxDiffAreaCommand setMaxDiffAreaCommand = new SetMaxDiffAreaCommand(volumeName, diffAreaName, newSize);

            bool result = RemoteOperation(setMaxDiffAreaCommand);
            if (!result)
            {
                // On failure, the user text, such as the timeout or CannotContact message, is
                // preferred over the raw error text.
                if (setMaxDiffAreaCommand.UserMessage != null)
                {
                    errorMessage = setMaxDiffAreaCommand.UserMessage;
                }
                else
                {
                    errorMessage = setMaxDiffAreaCommand.ErrorMessage;
                }
            }
            return result;
        }

        public bool CreateSnapshot(String volumeName, ref string errorMessage)
        {
            // Creates a plain snapshot with TriggerType.None and no rule.
            return CreateSnapshot(volumeName, SnapshotInformation.TriggerType.None, null, ref errorMessage);
        }

        public bool CreateSnapshot(String volumeName, SnapshotInformation.TriggerType eventType, string rule, ref string errorMessage)
        {
            errorMessage = null;
            // No publisher is given, so the failure text reaches the caller only through
            // errorMessage; the 30-second timeout applies to this call only.
            CreateSnapshotCommand createSnapshotCommand = new CreateSnapshotCommand(new TimeSpan(0, 0, 30), null, volumeName, eventType, rule);
            bool result = RemoteOperation(createSnapshotCommand);
            if (!result)
            {
                if (createSnapshotCommand.UserMessage != null)
                {
                    errorMessage = createSnapshotCommand.UserMessage;
                }
                else
                {
                    errorMessage = createSnapshotCommand.ErrorMessage;
                }
            }
            return result;
        }

        public bool CreateRestorePoint(String description, ref string errorMessage)
        {
            errorMessage = null;
            // Three-minute timeout for this call only, with the same user-text-first error
            // reporting as CreateSnapshot.
            CreateRestorePointCommand createRestorePointCommand = new CreateRestorePointCommand(new TimeSpan(0, 3, 0), null, description);
            bool result = RemoteOperation(createRestorePointCommand);
            if (!result)
            {
                if (createRestorePointCommand.UserMessage != null)
                {
                    errorMessage = createRestorePointCommand.UserMessage;
                }
                else
                {
                    errorMessage = createRestorePointCommand.ErrorMessage;
                }
            }
            return result;
        }

        public bool RestoreSystem(uint sequenceNumber, ref string errorMessage)
        {
            errorMessage = null;
            // Five-minute timeout. Only ErrorMessage is returned here, so the user text produced
            // by a timeout is not passed back.
            RestoreSystemCommand restoreSystemCommand = new RestoreSystemCommand(new TimeSpan(0, 5, 0), null, sequenceNumber);
            bool result = RemoteOperation(restoreSystemCommand);
            if (!result)
            {
                errorMessage = restoreSystemCommand.ErrorMessage;
            }
            return result;
        }       

        public bool DeleteSnapshot(String snapshotId, ref uint nbDeletedSnapshots, ref string errorMessage)
        {
            errorMessage = null;
            DeleteSnapshotCommand deleteSnapshotCommand = new DeleteSnapshotCommand(snapshotId);
            bool result = RemoteOperation(deleteSnapshotCommand);
            // Copied whatever the result, so the count is available even after a partial failure
            // reported by the command.
            nbDeletedSnapshots = deleteSnapshotCommand.NbDeletedSnapshots;
            if (!result)
            {
                if (deleteSnapshotCommand.UserMessage != null)
                {
                    errorMessage = deleteSnapshotCommand.UserMessage;
                }
                else
                {
                    errorMessage = deleteSnapshotCommand.ErrorMessage;
                }
            }
            return result;
        }

        public bool GetVolumeSchedule(String volumeName, out TimeInformation.VolumeSchedule volumeSchedule, out bool scheduleFound, out String errorMessage)
        {
            errorMessage = null;
            GetVolumeScheduleCommand getSchedule = new GetVolumeScheduleCommand(null, volumeName);

            bool result = RemoteOperation(getSchedule);
            // All three outputs are copied whether or not the run failed.
            scheduleFound = getSchedule.Found;
            volumeSchedule = getSchedule.VolumeSchedule;
            errorMessage = getSchedule.ErrorMessage;

            return result;
        }

        public bool RemoveVolumeSchedule(String name, MessagePublisher messagePublisher)
        {
            RemoveVolumeScheduleCommand removeVolumeScheduleCommand = new RemoveVolumeScheduleCommand(messagePublisher, name);
            return RemoteOperation(removeVolumeScheduleCommand);
        }
        
        public bool AddVolumeSchedule(string volumeName, ref TimeInformation.VolumeSchedule volumeSchedule, MessagePublisher messagePublisher)
        {
            AddVolumeScheduleCommand addVolumeScheduleCommand = new AddVolumeScheduleCommand(new TimeSpan(0, 0, 15), messagePublisher, volumeName);
            // Must be assigned before the run, because Execute hands the command's schedule to the
            // client by ref.
            addVolumeScheduleCommand.VolumeSchedule = volumeSchedule;
            return RemoteOperation(addVolumeScheduleCommand);
        }

        public bool GetSnapshotStatistics(string drive, string snapshotId, out Dictionary<DateTime, ulong> statistics, MessagePublisher messagePublisher)
        {
            statistics = null;
            GetSnapshotStatisticsCommand getSnapshotStatisticsCommand = new GetSnapshotStatisticsCommand(messagePublisher, drive, snapshotId);

            bool result = RemoteOperation(getSnapshotStatisticsCommand);
            statistics = getSnapshotStatisticsCommand.Statistics;
            return result;
        }

        public bool GetVersioningInfo(out MemoryStream stream, MessagePublisher messagePublisher)
        {
            GetVersioningInfoCommand getVersioningInfoCommand = new GetVersioningInfoCommand(messagePublisher);

            bool result = RemoteOperation(getVersioningInfoCommand);
            stream = getVersioningInfoCommand.Stream;
            return result;
        }

        public bool SetVersioningInfo(MemoryStream stream, MessagePublisher messagePublisher)
        {
            SetVersioningInfoCommand setVersioningInfoCommand = new SetVersioningInfoCommand(stream, messagePublisher);
            return RemoteOperation(setVersioningInfoCommand);
        }

        public void SuspendVersioning(string drive, MessagePublisher messagePublisher)
        {
            SuspendVersioningCommand suspendVersioningCommand = new SuspendVersioningCommand(drive, messagePublisher);
            // The result is ignored; any failure surfaces only through the command's publish,
            // trace and event log steps.
            RemoteOperation(suspendVersioningCommand);
        }

        public void ResumeVersioning(string drive, MessagePublisher messagePublisher)
        {
            ResumeVersioningCommand resumeVersioningCommand = new ResumeVersioningCommand(drive, messagePublisher);
            RemoteOperation(resumeVersioningCommand);
        }

        /// <summary>
        /// Runs one command and returns false only when the command's IsError says so after all
        /// attempts. retry starts true so the loop is entered, and it is cleared at the top of each
        /// attempt, so only a handler that sets it again causes another pass. retryCounter and
        /// callStack carry across passes and into the command's handlers.
        /// </summary>
        private bool RemoteOperation(Command command)
        {
            string callStack = null;
            bool retry = true;
            int retryCounter = 0;
            // Read once at entry, from the client present at that moment, and written back in
            // finally to whichever client is current after the run.
            TimeSpan defaultTimeout = m_timeGatewayClient.InnerChannel.OperationTimeout;
            try
            {
                while (retry)
                {
                    try
                    {
                        retry = false;
                        // A faulted or closed channel cannot be reused, so it is aborted, which
                        // releases it, and a new client is made before the attempt.
                        if (m_timeGatewayClient == null ||
                                (m_timeGatewayClient.State != CommunicationState.Opened &&
                                 m_timeGatewayClient.State != CommunicationState.Created))
                        {
                            m_timeGatewayClient?.Abort();
                            m_timeGatewayClient = new TimeGatewayClient();
                        }
                        // TimeSpan.MinValue means the command keeps the client's current timeout.
                        if (command.Timeout != TimeSpan.MinValue)
                        {
                            m_timeGatewayClient.InnerChannel.OperationTimeout = command.Timeout;
                        }

                        String errorMessage = null;

                        // Status and ErrorMessage are set only when Execute returns normally;
                        // after an exception they keep their earlier values and the handlers below
                        // record the error.
                        command.Status = command.Execute(m_timeGatewayClient, ref errorMessage);

                        command.ErrorMessage = errorMessage;
                    }
                    catch (TimeoutException timeoutException)
                    {
                        Trace.TraceError("Timeout exception: " + timeoutException.Message);
                        // The timeout shown to the user is the one in force for this call, such as
                        // 00:00:30 for the 30-second commands.
                        command.HandleTimeoutException(timeoutException, m_timeGatewayClient.InnerChannel.OperationTimeout.ToString(), ref retryCounter, ref callStack, ref retry);
                    }
                    catch (CommunicationException commException)
                    {
                        Trace.TraceError("Communication exception: " + commException.Message);
                        // Allows one retry: the first fault makes the counter 1 and loops again,
                        // and the second makes it 2 and records the error with the CannotContact
                        // text. FaultException derives from CommunicationException, so service
                        // faults take this path too, and a counter already raised by another
                        // handler counts toward the two.
                        if (++retryCounter == 2)
                        {
                            command.ErrorMessage = commException.Message;
                            callStack = commException.StackTrace;
                            command.UserMessage = s_resources.GetString("CannotContact");
                        }
                        else
                        {
                            retry = true;
                        }
                    }
                    catch (Exception exception)
                    {
                        Trace.TraceError("Exception: " + exception.Message);
                        // The command decides whether to retry; the base version records the error
                        // and stops.
                        command.HandleException(exception, ref retryCounter, ref callStack, ref retry);
                    }
                }
            }
            finally
            {
                // retry is false whenever the loop ends normally, so the default timeout is
                // restored before the next command uses the client.
                if (!retry)
                {
                    m_timeGatewayClient.InnerChannel.OperationTimeout = defaultTimeout;
                }
            }

            if (command.IsError())
            {
                // A client left Faulted or Closed by the failure is aborted now, and the command
                // may write back state it holds, as the mount point and activation state commands
                // do.
                if (m_timeGatewayClient.State != CommunicationState.Opened &&
                        m_timeGatewayClient.State != CommunicationState.Created)
                {
                    m_timeGatewayClient.Abort();
                    command.OnConnectionAbort();
                }

                // Publishing comes before returning, so MessagePublished is already set when
                // callers such as PopulateVolumes read it. The trace step and a Windows event log
                // entry under the TimeTraveler source follow.
                command.PublishMessage();
                command.TraceError(callStack, m_lastReport);
                EventLog.WriteEntry("TimeTraveler", command.ErrorMessage + '\n' + callStack);
                return false;
            }

            return true;
        }
    }
}
