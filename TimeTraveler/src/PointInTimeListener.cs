using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;

namespace TimeTraveler
{
   /// <summary>
   /// Watches, on its own thread, the points in time that the service offers for every volume, and
   /// tells the time traveler when they change: Notify(drive) when a drive's history changed,
   /// Notify() when volumes came or went.
   /// </summary>
   public class PointInTimeListener
   {
      private static readonly TimeSpan s_period = new TimeSpan(0, 0, 5);
      private static ComponentResourceManager s_resources = new ComponentResourceManager(typeof(TimeTraveler));

      private ITimeTraveler m_timeTraveler;
      private Tracer m_tracer;
      private Thread m_thread;
      private ManualResetEvent m_shutdown = new ManualResetEvent(false);

      public PointInTimeListener(ITimeTraveler timeTraveler, ref TraceForm traceForm)
      {
         m_timeTraveler = timeTraveler;
         m_tracer = new Tracer(s_resources.GetString("ProductName"), traceForm);
         m_thread = new Thread(new ThreadStart(Run));
         m_thread.Name = "PointInTimeListener";
         m_thread.IsBackground = true;
      }

      public void Start()
      {
         m_thread.Start();
      }

      public void Stop()
      {
         m_shutdown.Set();
      }

      private void Run()
      {
         TimeGateway timeGateway = new TimeGateway();
         Dictionary<string, string> histories = null;
         try
         {
            do
            {
               try
               {
                  Dictionary<string, string> current = ReadHistories(timeGateway);
                  if(current != null && histories != null)
                  {
                     NotifyChanges(histories, current);
                  }
                  if(current != null)
                  {
                     histories = current;
                  }
               }
               catch(OutOfMemoryException)
               {
               }
               catch(Exception excep)
               {
                  m_tracer.Log(string.Format(s_resources.GetString("LogException"), excep.ToString()), Tracer.TraceType.Error);
               }
            } while(!m_shutdown.WaitOne(s_period));
         }
         finally
         {
            timeGateway.Close();
         }
      }

      private void NotifyChanges(Dictionary<string, string> before, Dictionary<string, string> now)
      {
         bool volumesChanged = before.Count != now.Count;
         foreach(KeyValuePair<string, string> history in now)
         {
            string previous;
            if(!before.TryGetValue(history.Key, out previous))
            {
               volumesChanged = true;
            }
            else if(previous != history.Value)
            {
               m_timeTraveler.Notify(history.Key);
            }
         }
         if(volumesChanged)
         {
            m_timeTraveler.Notify();
         }
      }

      /// <summary>
      /// Each drive's history summed up as its number of points in time and the last of them; null
      /// when the service cannot be asked. No message is published: the bar shows the service's
      /// failures when it asks itself.
      /// </summary>
      private Dictionary<string, string> ReadHistories(TimeGateway timeGateway)
      {
         TimeInformation.VolumeInformation[] volumes = null;
         bool messagePublished;
         if(!timeGateway.PopulateVolumes(ref volumes, null, out messagePublished) || volumes == null)
         {
            return null;
         }

         Dictionary<string, string> histories = new Dictionary<string, string>();
         foreach(TimeInformation.VolumeInformation volume in volumes)
         {
            if(string.IsNullOrEmpty(volume.m_driveLetter))
            {
               continue;
            }
            ArrayList pointsInTime = null;
            if(!timeGateway.GetPointsInTime(volume.m_driveLetter, ref pointsInTime, null, false) || pointsInTime == null)
            {
               return null;
            }
            histories[volume.m_driveLetter] = pointsInTime.Count == 0 ? "0" :
               pointsInTime.Count + " " + pointsInTime[pointsInTime.Count - 1];
         }
         return histories;
      }
   }
}
