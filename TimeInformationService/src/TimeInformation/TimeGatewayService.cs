/*
 * Implements ITimeGateway as the single WCF service object. Most methods turn the contract's ref
 * parameters into out arguments for the static TimeConnector or ActivationClientConnector. Reads
 * of points in time, volumes and snapshots go through a TimeInformation instance, and each
 * successful snapshot-changing call then calls Evict on it. Schedules are converted between
 * VolumeSchedule and the Scheduler singleton's TimeBasedTask, with period names mapped as strings.
 * Statistics and versioning calls are passed to the objects set through the two write-only
 * properties.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ServiceModel;
using Microsoft.Win32;
using ZenbeRix;

using static TimeInformation.Scheduler;

namespace TimeInformation
{
    /// <summary>
    /// One object serves every call, so its fields are shared by all concurrent clients.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class TimeGatewayService : ITimeGateway
    {
        /// <summary>
        /// Answers point-in-time, volume and snapshot queries; each successful mutating method
        /// calls Evict on it.
        /// </summary>
        private TimeInformation m_timeInformation = new TimeInformation();
        private Statistics m_statistics;
        private Versioning.PiTGenerator m_pitGenerator;

        /// <summary>
        /// These properties are write-only. TimeInformationService.OnStart sets them before host.Open;
        /// GetSnapshotStatistics and the versioning calls dereference the fields.
        /// </summary>
        public Statistics Statistics
        {
            set
            {
                m_statistics = value;
            }
        }

        public Versioning.PiTGenerator PiTGenerator
        {
            set
            {
                m_pitGenerator = value;
            }
        }


        public string GetMountPoint ()
         {
             // Forwards to TimeConnector with no changes.
             return TimeConnector.GetMountPoint();
         }

       public int GetNumberOfPointsInTime(string drive)
        {
            return TimeConnector.GetNumberOfPointsInTime(drive);
        }

        public bool GetPointsInTime(string drive, ref ArrayList pointsInTime, ref string errorMessage)
        {
            // Passing a ref variable as an out argument means any value the client sent in is
            // ignored and overwritten.
            return m_timeInformation.GetPointsInTime(drive, out pointsInTime, out errorMessage);
        }

        public bool MountPointInTime ( string drive , int pointInTimeIndex, ref string mountPoint, ref string errorMessage)
        {
            // The point-in-time index and the resulting mount point pass through unchanged.
            return TimeConnector.MountPointInTime(drive, pointInTimeIndex, out mountPoint, out errorMessage);
        }

        public bool MountTime(string drive, long timestamp, ref string mountPoint, ref string errorMessage)
        {
            return TimeConnector.MountTime(drive, timestamp, out mountPoint, out errorMessage);
        }

        public bool GetVolumeInformation(ref List<VolumeInformation> volumeInformation, ref string errorMessage)
        {
            return m_timeInformation.GetVolumeInformation(out volumeInformation, out errorMessage);
        }

        /// <param name="diffAreaName">may be the same as volume name (Windows Disk/Vista) or the name of the DiffArea (Virtual Snapshot Manager)</param>
        public bool SetVolumeDiffAreaSize(string volumeName, string diffAreaName, long newSize, ref string errorMessage)
        {
            Recorder.LogMessage(Recorder.Severity.Debug_Info, "SetVolumeDiffAreaSize");
           
            // Evict runs only when the resize succeeded; on failure only the error message is
            // returned.
            bool success = TimeConnector.SetVolumeDiffAreaSize(volumeName, diffAreaName, newSize, out errorMessage);

            if (success)
            {
                m_timeInformation.Evict();                
            }
            return success;
        }

        public bool GetVolumeSnapshots(string volumeName, ref List<WcfSnapshotInformation> snapshotInformation, ref string errorMessage)
        {
            return m_timeInformation.GetVolumeSnapshots(volumeName, out snapshotInformation, out errorMessage);
        }

        public bool CreateSnapshot(string volumeName, ref string errorMessage)
        {
            string snapshotId;
            bool success = TimeConnector.CreateSnapshot(volumeName, out snapshotId, out errorMessage);

            if (success)
            {
                m_timeInformation.Evict();
            }
            return success;
        }

        public bool CreateSnapshotWithMeta(string volumeName, WcfSnapshotInformation.TriggerType triggerType, string rule, ref string errorMessage)
        {
            string snapshotId;
            // The snapshot id produced by the connector is not returned to the client.
            bool success = TimeConnector.CreateSnapshot(volumeName, triggerType, rule, out snapshotId, out errorMessage);

            if (success)
            {
                m_timeInformation.Evict();
            }
            return success;
        }

        public bool CreateRestorePoint(string description, ref string errorMessage)
        {
            // The connector takes errorMessage by ref here rather than out.
            bool success = TimeConnector.CreateRestorePoint(description, ref errorMessage);

            if (success)
            {
                m_timeInformation.Evict();
            }
            return success;
        }

        public bool DeleteSnapshot(string snapshotId, ref uint nbDeletedSnapshots, ref string errorMessage)
        {
            
            // The connector sets the number of deleted snapshots, which is returned to the client
            // through the ref parameter.
            bool success = TimeConnector.DeleteSnapshot(snapshotId, out nbDeletedSnapshots, out errorMessage);

            if (success)
            {
                m_timeInformation.Evict();
            }
            return success;
        }

        public bool GetLocalActivationState(ref ActivationState state, ref DateTime expirationTime, ref string errorMessage)
        {
            // Activation calls go straight to ActivationClientConnector and do not call Evict.
            return ActivationClientConnector.GetLocalActivationState(out state, out expirationTime, out errorMessage);
        }

        public bool GetActivationState(ref ActivationState state, ref DateTime expirationTime, ref string errorMessage)
        {
            return ActivationClientConnector.GetActivationState(out state, out expirationTime, out errorMessage);
        }

        public bool Activate(string email, string productKey, ref string errorMessage)
        {
            return ActivationClientConnector.Activate(email, productKey, out errorMessage);
        }

        public bool Deactivate(string email, string productKey, ref string errorMessage)
        {
            return ActivationClientConnector.Deactivate(email, productKey, out errorMessage);
        }

        public bool GetProductKey(ref string productKey, ref string errorMessage)
        {
            return ActivationClientConnector.GetProductKey(out productKey, out errorMessage);
        }

        public bool GetEmailAddress(ref string emailAddress, ref string errorMessage)
        {
            return ActivationClientConnector.GetEmailAddress(out emailAddress, out errorMessage);
        }

        public bool GetNetShares(string serverName, ref ArrayList shares, ref string errorMessage)
        {
            // Forwards the share query for serverName to TimeConnector.
            return TimeConnector.GetNetShares(serverName, out shares, out errorMessage);
        }

        public void DeleteMountPoint ( )
        {
            // Forwards to TimeConnector with no changes.
            TimeConnector.DeleteMountPoint();
        }

        /// <summary>
        /// Assigning every field satisfies the out parameter, which the compiler allows only
        /// because VolumeSchedule is a struct.
        /// </summary>
        static public void ResetVolumeSchedule(out VolumeSchedule schedule)
        {
            schedule.m_period = "None";
            schedule.m_frequency = 0;
            schedule.m_scheduleName = "";
            schedule.m_startAt = TimeSpan.MinValue;
            schedule.m_stopAt = TimeSpan.MinValue;
            schedule.m_startOn = System.DateTime.MinValue;
            schedule.m_stopOn = System.DateTime.MinValue;
            schedule.m_volumeName = "";
        }

        public bool GetVolumeSchedule(string volumeName, out VolumeSchedule volumeSchedule, ref string errorMessage)
        {
            ResetVolumeSchedule(out volumeSchedule);

             errorMessage = null;
             bool found = false;
             try
             {
                 Task task = null;
                 // This replaces the reset values with a default struct. When no task is found,
                 // the caller receives default fields, such as null strings, rather than "None"
                 // and "".
                 volumeSchedule = new VolumeSchedule();
                 
                 // Tasks are looked up by volume name. If the task is not a TimeBasedTask,
                 // timeTask is null, the field reads throw, and the catch reports the error with
                 // found still false.
                 if ( Scheduler.Instance().GetTask (volumeName, out task))
                 {
                     TimeBasedTask timeTask = task as TimeBasedTask;
                     // The volume name reported back comes from the task's callback, not from the
                     // volumeName argument.
                     volumeSchedule.m_volumeName = timeTask.Callback.Identifier ();
                     volumeSchedule.m_scheduleName = timeTask.Name;
                     volumeSchedule.m_startOn = timeTask.StartOn;
                     volumeSchedule.m_stopOn = timeTask.StopOn;
                     volumeSchedule.m_startAt = timeTask.StartAt;
                     volumeSchedule.m_stopAt = timeTask.StopAt;
                     volumeSchedule.m_period = PeriodTypeToString (timeTask.Period);
                     volumeSchedule.m_frequency = timeTask.Frequency;
                     found = true;
                 }
             }
             catch (Exception e)
             {
                 errorMessage = e.Message;

                 Recorder.LogMessage(Recorder.Severity.Error, "GetVolumeSchedule() failed: " + errorMessage);
             }
             Recorder.LogMessage(Recorder.Severity.Debug_Info, "GetVolumeSchedule() returns " + found.ToString());
            return found;
        }

         public bool RemoveVolumeSchedule(string scheduleName, ref string errorMessage)
        {
            errorMessage = null;
            bool found = false;
            try
            {
                // Removal is by schedule name, not volume name. Any exception becomes errorMessage
                // with a false result.
                found = Scheduler.Instance().RemoveTask(scheduleName);
            }
            catch (Exception e)
            {
               
                errorMessage = e.Message;
            }
            return found;
        }

        private TimeBasedTask.PeriodType PeriodTypeFromString(string periodType)
        {
            // Matches are exact and case-sensitive. Any other text, including "daily" or null,
            // maps to PeriodType.None.
            if (periodType == "Seconds")
            {
                return TimeBasedTask.PeriodType.Seconds;
            }
            else if (periodType == "Hourly")
            {
                return TimeBasedTask.PeriodType.Hourly;
            }
            else if (periodType == "Daily")
            {
                return TimeBasedTask.PeriodType.Daily;
            }
            else if (periodType == "Weekly")
            {
                return TimeBasedTask.PeriodType.Weekly;
            }
            return TimeBasedTask.PeriodType.None;
        }

        private string PeriodTypeToString(TimeBasedTask.PeriodType periodType)
        {
            // This is the inverse of PeriodTypeFromString. A value outside the listed cases also
            // yields "None", so the round trip through Add and Get keeps only the four named
            // periods.
            switch (periodType)
            {
                case TimeBasedTask.PeriodType.Seconds:
                    return "Seconds";

                case TimeBasedTask.PeriodType.Hourly:
                    return "Hourly";

                case TimeBasedTask.PeriodType.Daily:
                    return "Daily";

                case TimeBasedTask.PeriodType.Weekly:
                    return "Weekly";

                case TimeBasedTask.PeriodType.None:
                    return "None";
            }
            return "None";
        }

        public bool AddVolumeSchedule(string volumeName, ref VolumeSchedule volumeSchedule, ref string errorMessage)
        {
            errorMessage = null;
            bool success = false;

            try
            {
                // The callback holds the volume; GetVolumeSchedule later reads the volume name
                // back through Callback.Identifier.
                SnapshotCallbackTask callbackTask = new SnapshotCallbackTask(volumeName);

                // The argument order is name, callback, startOn, stopOn, period, frequency,
                // startAt, stopAt.
                TimeBasedTask schedulerTask = new TimeBasedTask(volumeSchedule.m_scheduleName, callbackTask,
                    volumeSchedule.m_startOn,
                    volumeSchedule.m_stopOn,
                    PeriodTypeFromString(volumeSchedule.m_period) ,
                    volumeSchedule.m_frequency,
                    volumeSchedule.m_startAt,
                    volumeSchedule.m_stopAt);

                // The result is whatever AddTask reports. volumeSchedule is taken by ref but is
                // not modified here.
                success = Scheduler.Instance().AddTask(schedulerTask);

            }
            catch (Exception e)
            {
                
                errorMessage = e.Message;
            }
            
            return success;
        }

        public bool GetSnapshotStatistics(string drive, string snapshotId, out SortedList<DateTime, ulong> statistics)
        {
            // The drive is the one-letter key Statistics uses. m_statistics must have been set
            // before the host opened.
            return m_statistics.GetSnapshotStatistics(drive, snapshotId, out statistics);
        }

        public void GetVersioningInfo(out System.IO.MemoryStream stream)
        {
            // Forwards to the generator that was set through the PiTGenerator property.
            m_pitGenerator.GetVersioningInfo(out stream);
        }

        public void SuspendVersioning(string drive)
        {
            // Forwards to the generator that was set through the PiTGenerator property.
            m_pitGenerator.Suspend(drive);
        }

        public void ResumeVersioning(string drive)
        {
            m_pitGenerator.Resume(drive);
        }

        public bool SetVersioningInfo(System.IO.MemoryStream stream, ref string errorMessage)
        {
            errorMessage = null;
            try
            {
                // Any exception from the generator becomes a false result with its message, so the
                // failure does not reach WCF as an exception.
                m_pitGenerator.SetVersioningInfo(stream);
            }
            catch (Exception e)
            {
                 errorMessage = e.Message;
                 return false;
            }
            return true;
        }

        public bool RestoreSystem(uint sequenceNumber, ref string errorMessage)
        {
            // The sequence number and errorMessage pass straight through to TimeConnector.
            return TimeConnector.RestoreSystem(sequenceNumber, ref errorMessage);
        }
    }
}
