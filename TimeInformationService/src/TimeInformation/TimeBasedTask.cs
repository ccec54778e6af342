using System;
using System.Configuration.Install;
using System.Security.Principal;
using ZenbeRix;
using System.Xml.Serialization;
using System.Xml;
using System.Xml.Schema;
using System.Threading;

namespace TimeInformation
{
	public partial class Scheduler
	{
		public class TimeBasedTask: Task
		{		
			public enum PeriodType
			{
				Seconds,
				Hourly,
				Daily,
				Weekly,
				None
			}
			
			enum IntervalState
			{
				AlwaysOn,
				NoMoreInterval,
				NextInterval,
				CurrentInterval
			}

			public struct TimeInterval
			{
				public DateTime m_start;
				public DateTime m_stop;
			};		

			/// <summary>
			/// DateTime.MinValue and TimeSpan.MinValue mean "not set" for every date and time field
			/// below.
			/// </summary>
			private DateTime			m_startOn = DateTime.MinValue;
			private DateTime			m_stopOn = DateTime.MinValue;
			private DateTime			m_dueTime = DateTime.MinValue;
			private TimeSpan			m_startAt = TimeSpan.MinValue;
			private TimeSpan			m_stopAt = TimeSpan.MinValue;
			
			private PeriodType			m_period = PeriodType.None;
			private long				m_frequency;
			private TaskCallback		m_callback;
			private Timer				m_timer;
			
			public DateTime StartOn
			{
				get { return m_startOn; }
				set { m_startOn = value; }
			}
			
			public DateTime StopOn
			{
				get { return m_stopOn; }
				set { m_stopOn = value; }
			}
			
			public TimeSpan StartAt
			{
				get { return m_startAt; }
				set { m_startAt = value; }
			}
			
			public TimeSpan StopAt
			{
				get { return m_stopAt; }
				set { m_stopAt = value; }
			}

			public PeriodType Period
			{
				get { return m_period; }
				set { m_period = value; }
			}
			
			public long	Frequency
			{
				get { return m_frequency; }
				set { m_frequency = value; }
			}

			public TaskCallback Callback
			{
				get { return m_callback; }
				set { m_callback = value; }
			}
			
			public PeriodType PeriodTypeFromString(String type)
			{
				if (type == "Seconds")
					return PeriodType.Seconds;
				else if (type == "Hourly")
					return PeriodType.Hourly;
				else if (type == "Daily")
					return PeriodType.Daily;
				else if (type == "Weekly")
					return PeriodType.Weekly;
				else
					return PeriodType.None;
			}
						
			public TimeBasedTask()
			{
			}
			
			// Set a periodic timer function with the given callback object, period and frequency
			// By default the timer will run indefinitely until deleted
			public TimeBasedTask(string name, TaskCallback callback, PeriodType period, long frequency): base (name)
			{
				VerifyArguments(callback, frequency);
				m_callback = callback;
				m_period = period;
				m_frequency = frequency;
			}
			
			// Set a periodic timer function with the given callback object, start date, period and frequency
			// The timer will start on the supplied date and run indefinitely until deleted
			public TimeBasedTask(string name, TaskCallback callback, DateTime startOn, PeriodType period, long frequency): base (name)
			{
				VerifyArguments(callback, frequency, startOn);
				m_callback = callback;
				m_period = period;
				m_frequency = frequency;
			}
			
			// Set a periodic timer function with the given callback object, start date, stop date, period and frequency
			// The timer will start on the supplied date, and stop on the stop date.
			// If the stop date is null it will continue to execute to forever.
			// If both dates are null it will execute indefinitely.
			// If the stop date is earlier than the start date an InvalidArgumentException is thrown.
			public TimeBasedTask(string name, TaskCallback callback, DateTime startOn, DateTime stopOn, PeriodType period, long frequency): base (name)
			{
				VerifyArguments( callback, frequency, startOn, stopOn );
				m_callback = callback;
				m_period = period;
				m_frequency = frequency;
			}
			
			// Time to execute a periodic function with the given callback object, start date, stop date, period, frequency, startTime and endTime
			// The timer will start on startDate and will continue until stopDate.
			// On a given startDate, it will only run between startTime and stopTime.
			public TimeBasedTask(string name, TaskCallback callback, DateTime startOn, DateTime stopOn, PeriodType period, long frequency, TimeSpan startAt, TimeSpan stopAt): base (name)
			{
				VerifyArguments( callback, frequency, startOn, stopOn );
				m_callback = callback;
				m_period = period;
				m_frequency = frequency;
				m_startAt = startAt;
				m_stopAt = stopAt;
			}

			private static long PeriodToMilliSeconds(PeriodType period)
			{
				switch (period)
				{
					case PeriodType.Seconds:
						return 1000;	
					case PeriodType.Hourly:
						return (1000*3600);
					case PeriodType.Daily:
						return (1000*3600*24);
					case PeriodType.Weekly:
						return (1000*3600*24*7);
					case PeriodType.None:
						return 0;
					default:
						return 0;
				}
			}

			// A timer's due time lies between zero and 0xFFFFFFFE milliseconds (about 49.7 days). A
			// later due time arms the timer at that limit, and Run re-arms it for the rest of the wait.
			private static TimeSpan TimerDueTime(TimeSpan wait)
			{
				TimeSpan longest = TimeSpan.FromMilliseconds(0xFFFFFFFE);
				return (wait < TimeSpan.Zero) ? TimeSpan.Zero : ((wait > longest) ? longest : wait);
			}

			private void VerifyArguments(TaskCallback callback, long frequency)
			{
				if ( callback == null )
				{
					throw new InvalidArgumentException( "Timer callback cannot be null" );
				}
				if ( frequency <= 0 )
				{
					throw new InvalidArgumentException( "Frequency must be greater than 0" );
				}
			}
			
			private void VerifyArguments( TaskCallback callback, long frequency, DateTime startOn )
			{
				VerifyArguments( callback, frequency );
				m_startOn = startOn;
			}
			
			private void VerifyArguments( TaskCallback callback, long frequency, DateTime startOn, DateTime stopOn )
			{
				VerifyArguments( callback, frequency, startOn );
				
				// Both the stop-date checks and the end-of-day adjustment only take effect when a
				// start date is set.
				if (startOn == DateTime.MinValue)
				{
					if ( stopOn != DateTime.MinValue )
					{
						throw new InvalidArgumentException( "Stop on field cannot be set if Start schedule on field is not set" );
					}
				}
				else
				{
					if ( stopOn != DateTime.MinValue &&  stopOn < startOn )
					{
						throw new InvalidArgumentException( "Stop on field must be later then Start schedule on field" );
					}
					
					// Stores the stop date as the last millisecond of that day, so a stop date of
					// the 5th keeps the task alive through 23:59:59.999 on the 5th. An unset stop
					// date stays MinValue.
					m_stopOn = stopOn.Date;
					if (stopOn != DateTime.MinValue)
					{
						m_stopOn += new TimeSpan(0, 23, 59, 59, 999);
					}
				}
			}

			private TimeSpan NextRun(DateTime now)
			{
				// Determine if we should start the timer based on m_startOn and m_startAt
				if (m_startOn != DateTime.MinValue)
				{
					// Before the start date and time, the delay until that moment is returned,
					// with no period stepping at all.
					DateTime our_start = (m_startAt == TimeSpan.MinValue) ? m_startOn : (m_startOn + m_startAt);
					if (now < our_start)
						{ 
							return (our_start - now);
						}
				}
				
				// Determine if we should give up based on m_stopOn and m_stopAt
				if (m_stopOn != DateTime.MinValue) 
				{
					DateTime our_stop = (m_stopAt == TimeSpan.MinValue) ? m_stopOn : (m_stopOn.Date + m_stopAt);
					// Once past the stop date, or past the stop time on that day,
					// TimeSpan.MaxValue signals that no more runs are due.
					if (now > our_stop)
					{
						Recorder.LogMessage(Recorder.Severity.Information, "NextRun: due time is Max");
						return TimeSpan.MaxValue;
					}
				}
				
				// Determine when we should run the next time		
				DateTime next = (m_startAt == TimeSpan.MinValue) ? now - new TimeSpan(0, 0, 0 , 0, 1) : (m_startOn.Date + m_startAt);
				
				// Run to the next interval >= now
				bool hasInterval = false;
				
				if (m_startAt != TimeSpan.MinValue && m_stopAt != TimeSpan.MinValue)
					hasInterval = true;
				// Steps forward by period times frequency until the candidate is not in the past.
				// When a daily window is set, the candidate must also fall inside it. Period None
				// gives a zero step: it repeats nothing, so no more runs are due.
				while( 
					next < now
					|| hasInterval && (next.TimeOfDay < m_startAt || next.TimeOfDay > m_stopAt)
				)
				{
					if (PeriodToMilliSeconds(m_period) == 0)
						return TimeSpan.MaxValue;
					// Converts milliseconds to ticks. For example, Hourly with
					// frequency 2 gives 3,600,000 × 10,000 × 2 = 72,000,000,000 ticks, which is
					// two hours.
					next += new TimeSpan( PeriodToMilliSeconds( m_period ) * TimeSpan.TicksPerMillisecond * m_frequency );
				}
			
				// If we're past stopOn, then just drop the task
				if ( m_stopOn != DateTime.MinValue && next.Date > m_stopOn) 
				{
					return TimeSpan.MaxValue;
				}

				Recorder.LogMessage(Recorder.Severity.Information, "NextRun: due time is " + (next - now).ToString());
				return next - now;
			}

			public override string Identifier()
			{
				return m_callback.Identifier();
			}
			
			public override void Start()
			{
				lock(this)
				{				
					TimeSpan		timeToAlarm;
					do
					{
						DateTime		now;
						TimeSpan		indefinitely = new TimeSpan(0,0,0,0,-1);
						
						Recorder.LogMessage(Recorder.Severity.Information, "Starting task <" + Name + ">");
						now = DateTime.Now;
						timeToAlarm = NextRun( now );
						
						if (timeToAlarm == TimeSpan.MaxValue)
						{
							MarkForDeletion = true;
							return; // No more alarms
						}

						Recorder.LogMessage(Recorder.Severity.Information, "Due time for task <" + Name + "> is " + (now + timeToAlarm).ToString());

						// The due time is kept so that Run can detect an early timer firing.
						m_dueTime = now + timeToAlarm;
						// Subtracts the time spent computing the delay; if that makes it negative,
						// the loop recomputes instead of arming a timer with a negative due time.
						timeToAlarm -= (DateTime.Now - now);
						if (timeToAlarm >= TimeSpan.Zero)
						{
							// The period of -1 ms makes this a one-shot timer; Run re-arms it
							// after each firing.
							m_timer = new Timer( Run, m_callback, TimerDueTime(timeToAlarm), indefinitely );
						}
					} while (timeToAlarm < TimeSpan.Zero);
				}
			}
			
			public override void Stop()
			{
				lock(this)
				{
					if (m_timer != null)
					{
						m_timer.Dispose();
						m_timer = null;
					}
				}
			}
			
			// This run is common to all timers.  It will call the timer's callback.
			// Every run it will verify if the timer should be restarted.
			public void Run(object state)
			{
				lock(this)
				{
					// A firing that waited for the lock while Stop disposed the timer does nothing.
					if (m_timer == null)
						return;
					DateTime now = DateTime.Now;

					// If the timer fires more than one second before the due time, it is re-armed
					// for the rest of the wait instead of running the callback early.
					if (m_dueTime != DateTime.MinValue && now < m_dueTime)
					{
						TimeSpan timeToAlarm = m_dueTime - now;

						if (timeToAlarm > new TimeSpan(0, 0, 1)) // one second
						{
							TimeSpan indefinitely = new TimeSpan(0,0,0,0,-1);
							Recorder.LogMessage(Recorder.Severity.Information, "Rescheduling: due time for task <" 
											+ Name + "> is " + m_dueTime.ToString());
							m_timer.Change(TimerDueTime(timeToAlarm), indefinitely);
							return;
						}
					}

					TaskCallback callback = state as TaskCallback;
					// Runs while holding the task's lock, so Stop and ToString wait for the
					// snapshot, including its retries.
					callback.Run( Name );

					now = DateTime.Now;
					TimeSpan timeToNextAlarm = NextRun( now ); // Schedule the next time.

					if (timeToNextAlarm != TimeSpan.MaxValue)
					{
						TimeSpan indefinitely = new TimeSpan(0,0,0,0,-1);
						m_dueTime = now + timeToNextAlarm;
						Recorder.LogMessage(Recorder.Severity.Information, "Due time for task <" + Name 
							+ "> is " + m_dueTime.ToString());
						timeToNextAlarm -= (DateTime.Now - now);
						// If the remaining time is zero or below, the timer fires at once.
						m_timer.Change( TimerDueTime(timeToNextAlarm), indefinitely );
					}
					else
					{
						m_timer.Dispose();
						// The task is then left out of the next save and no longer returned by
						// GetTask.
						MarkForDeletion = true;
					}
				}
			}

			public override string ToString()
			{
				string str;
				
				lock(this)
				{
					str = base.ToString();
					
					str = str + "\n\tPeriod: " + m_period.ToString() +
					"\n\tStart on: " + m_startOn + 
					"\n\tStop on: " + m_stopOn + 
					"\n\tStart at: " + m_startAt +
					"\n\tStop at: " + m_stopAt +
					"\n\tFrequency: " + m_frequency +
					"\n";
				}

				return str;
			}
			
			// IXmlSerializable interface methods
			public override void WriteXml(XmlWriter xmlWriter)
			{
				lock(this)
				{
					xmlWriter.WriteStartElement("Task");
					xmlWriter.WriteAttributeString("type", "TimeBasedTask");
					base.WriteXml(xmlWriter);
					// Dates and times are written with the current culture's ToString and read
					// back with Parse, so the file must be read under the same culture settings.
					xmlWriter.WriteElementString("m_startOn", m_startOn.ToString());
					xmlWriter.WriteElementString("m_stopOn", m_stopOn.ToString());
					xmlWriter.WriteElementString("m_startAt", m_startAt.ToString());
					xmlWriter.WriteElementString("m_stopAt", m_stopAt.ToString());
					xmlWriter.WriteElementString("m_period", m_period.ToString());
					xmlWriter.WriteElementString("m_frequency", m_frequency.ToString());
					m_callback.WriteXml(xmlWriter);
					xmlWriter.WriteEndElement();
				}
			}
			
			public override void ReadXml(System.Xml.XmlReader xmlReader)
			{		
				lock(this)
				{
					string str, typeStr;
					base.ReadXml(xmlReader);

					xmlReader.ReadStartElement("m_startOn");
					str = xmlReader.ReadContentAsString();
					m_startOn = DateTime.Parse(str);
					xmlReader.ReadEndElement();

					xmlReader.ReadStartElement("m_stopOn");
					str = xmlReader.ReadContentAsString();
					m_stopOn = DateTime.Parse(str);
					xmlReader.ReadEndElement();

					xmlReader.ReadStartElement("m_startAt");
					m_startAt = TimeSpan.Parse(xmlReader.ReadContentAsString());
					xmlReader.ReadEndElement();

					xmlReader.ReadStartElement("m_stopAt");
					m_stopAt = TimeSpan.Parse(xmlReader.ReadContentAsString());
					xmlReader.ReadEndElement();

					xmlReader.ReadStartElement("m_period");
					str = xmlReader.ReadContentAsString();
					// An unknown period string becomes None.
					m_period = PeriodTypeFromString(str);
					xmlReader.ReadEndElement();

					xmlReader.ReadStartElement("m_frequency");
					m_frequency = xmlReader.ReadContentAsLong();
					xmlReader.ReadEndElement();

					// A missing callback element, or one with an unknown type, leaves m_callback
					// null, and Identifier then throws.
					if (xmlReader.IsStartElement("CallbackTask"))
					{
						if (xmlReader.MoveToAttribute("type"))
						{
							typeStr = xmlReader.ReadContentAsString();
	
							if (typeStr == "SnapshotCallbackTask")
							{
								m_callback = new SnapshotCallbackTask();
								m_callback.ReadXml(xmlReader);
							}
						}
					}
				}
			}
		}
	}
}
