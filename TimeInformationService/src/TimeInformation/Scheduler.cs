/*
 * Keeps a persisted list of scheduled tasks and runs them on a background thread. Scheduler is a
 * single static instance: Start launches its thread, which loads the saved schedule from the file
 * set by SetFilePath and starts every task, while Start blocks until that load has begun. AddTask
 * and RemoveTask change the in-memory Schedule under the Scheduler lock and rewrite the file each
 * time. Stop signals the thread, which stops all task timers and saves the schedule once more.
 * Schedule reads and writes its tasks as XML, writing only tasks not marked for deletion.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.Security.Principal;
using ZenbeRix;
using System.IO;
using System.Xml.Serialization;
using System.Xml;
using System.Xml.Schema;
using System.Diagnostics;
using System.Collections.Generic;
using System.Threading;


namespace TimeInformation
{
	public partial class Scheduler
	{
		/// <summary>
		/// Thrown by TimeBasedTask's argument checks when a callback is null, a frequency is not
		/// positive, or the stop date is inconsistent with the start date.
		/// </summary>
		public class InvalidArgumentException : Exception
		{
			public InvalidArgumentException(string message) : base(message){}
		}

		/// <summary>
		/// Base task: Start, Stop and Identifier do nothing here, and the default identifier is an
		/// empty string, so lookups by identifier rely on subclasses.
		/// </summary>
		public class Task: IXmlSerializable
		{
			private string					m_name;
			private bool					m_markForDeletion;
			
			public bool						MarkForDeletion
			{
				get { return m_markForDeletion; }
				set { m_markForDeletion = value; }
			}

			public Task()
			{
			}

			public Task(string name)
			{
				m_name = name;
			}
			
			public string Name
			{
				get { return m_name; }
			}

			public virtual void Start()
			{
			}

			public virtual void Stop()
			{
			}

			public virtual string Identifier()
			{
				return "";
			}
			
			public override string ToString()
			{
				return "Task: " + m_name;
			}

			public virtual XmlSchema GetSchema()
			{
				return null;
			}

			/// <summary>
			/// Writes only the name with no wrapping element; TimeBasedTask.WriteXml opens the Task
			/// element around this call.
			/// </summary>
			public virtual void WriteXml(XmlWriter xmlWriter)
			{
				xmlWriter.WriteElementString("m_name", m_name);
			}
			
			public virtual void ReadXml(XmlReader xmlReader)
			{
				xmlReader.Read();
				xmlReader.ReadStartElement("m_name");
				m_name = xmlReader.ReadContentAsString();
				xmlReader.ReadEndElement();
			}
		}
		
		public class Schedule: IXmlSerializable
		{
			/// <summary>
			/// Every access goes through lock(this) on the Schedule, so callers on the scheduler
			/// thread and on other threads see the list consistently.
			/// </summary>
			private List<Task>		m_tasks;

			public Schedule()
			{
				m_tasks = new List<Task>();
			}

			public void AddTask(Task task)
			{
				lock(this)
				{
					m_tasks.Add(task);
				}
			}

			public void RemoveTask(string name)
			{
				lock(this)
				{
					// The loop breaks right after Remove because changing the list invalidates the
					// foreach enumerator.
					foreach(Task tsk in m_tasks)
					{
						if (tsk.Name == name)
						{
							Recorder.LogMessage(Recorder.Severity.Information, "Removing task " + name);
							m_tasks.Remove(tsk);
							break;
						}
					}
				}
			}

			public bool RemoveTaskByIdentifier(string identifier)
			{
				bool		rc = false;
				
				lock(this)
				{
					// Walks backwards so RemoveAt does not shift entries not yet visited; every
					// match is removed, and the result is true if at least one was.
					for (int i = m_tasks.Count - 1; i >= 0; i--)
					{
						if (m_tasks[i].Identifier() == identifier)
						{
							m_tasks.RemoveAt(i);
							rc = true;
						}
					}
				}

				return rc;
			}

			public bool StopAndRemoveTask(string name)
			{
				bool rc = false;
				
				lock(this)
				{
					foreach(Task tsk in m_tasks)
					{
						if (tsk.Name == name)
						{
							// The task's timer is stopped before the task leaves the list, so it
							// no longer fires. Only the first task with this name is affected.
							tsk.Stop();
							m_tasks.Remove(tsk);
							rc = true;
							break;
						}
					}
				}

				return rc;
			}

			IEnumerator<Task> GetEnumerator()
			{
				return m_tasks.GetEnumerator();
			}

			public bool GetTask(string identifier, out Task task)
			{
				task = null;
				bool rc = false;
				
				lock(this)
				{
					IEnumerator<Task> tasks = GetEnumerator();
					// No break: if several live tasks share the identifier, the last one in the
					// list is returned. Tasks marked for deletion are never returned.
					while (tasks.MoveNext())
					{
						Task tsk = tasks.Current;
						if ((!tsk.MarkForDeletion) && (tsk.Identifier() == identifier))
						{
							task = tsk;
							Recorder.LogMessage(Recorder.Severity.Information, "Task " + task.Name + " has been found");
							rc = true;
						}
					}
				}
				
				Recorder.LogMessage(Recorder.Severity.Information, "GetTask() returns " + rc.ToString());
				return rc;
			}
			
			public void Start()
			{
				// This will start all time-based tasks found in the list
				lock(this)
				{
					IEnumerator<Task> tasks = GetEnumerator();
					while (tasks.MoveNext())
					{
						tasks.Current.Start();
					}
				}		
			}

			public void Stop()
			{
				// This will stop all timers
				lock(this)
				{
					IEnumerator<Task> tasks = GetEnumerator();
					while (tasks.MoveNext())
					{
						tasks.Current.Stop();
					}
				}
			}

			// IXmlSerializable interface methods
			public XmlSchema GetSchema()
			{
				return null;
			}

			public void ReadXml(XmlReader xmlReader)
			{
				lock(this)
				{
					try
					{
						xmlReader.Read();
						xmlReader.ReadStartElement("schedule");
						
						bool		more;
						do
						{
							string	typeStr = "";
							
							// Reads sibling Task elements until none is left. Only the
							// TimeBasedTask type is rebuilt; any other type is skipped whole.
							if ((more = xmlReader.IsStartElement("Task")) == true)
							{
								if (xmlReader.MoveToAttribute("type"))
								{
									typeStr = xmlReader.ReadContentAsString();
								}

								if (typeStr == "TimeBasedTask")
								{	
									Task task = new TimeBasedTask();
									task.ReadXml(xmlReader);
									m_tasks.Add(task);
									xmlReader.ReadEndElement();
									xmlReader.Read();
								}
								else
									xmlReader.Skip();
							}
						} while (more);
					}
					catch (Exception e)
					{
						// A read error ends the load, but tasks already added stay in the list.
						Recorder.LogMessage(Recorder.Severity.Error, "Error while reading the schedule file:" + e.Message);
						EventLog.WriteEntry("TimeInformationService", DateTime.Now.ToLongTimeString() + " - Schedule::ReadXml() failed: " + e.Message + ".", EventLogEntryType.Error);
					}
				}
			}
			
			public void WriteXml(XmlWriter xmlWriter)
			{
				lock(this)
				{
					xmlWriter.WriteStartElement("schedule"); 

					IEnumerator<Task> tasks = GetEnumerator();
					while (tasks.MoveNext())
					{
						Task tsk = tasks.Current;
						// Tasks whose schedule has no more runs are dropped from the file here.
						if (!tsk.MarkForDeletion)
						{
							tsk.WriteXml(xmlWriter);
						}
					}

					xmlWriter.WriteEndElement();
				}
			}

		}
			
		/// <summary>
		/// Run receives the task's name; Identifier supplies TimeBasedTask.Identifier, which is how
		/// tasks are found and removed by identifier.
		/// </summary>
		public interface TaskCallback : IXmlSerializable
		{
			void Run(string taskName);
			string Identifier();
		}

		private Thread				m_thread;
		private Schedule			m_schedule;
		private AutoResetEvent		m_shutdownEvent;
		private static Scheduler	m_instance = null;
		private static String		m_filePath;
		
		public static Scheduler Instance()
		{
			return m_instance;
		}

		static Scheduler()
		{
			// Built once by the static constructor; Instance always returns this object.
			m_instance = new Scheduler();
		}

		public void SetFilePath(String filePath)
		{
			// Run and the save path both use this file, so it has to be set before Start.
			m_filePath = filePath + "\\Schedule.xml";
		}
		
		public Scheduler()
		{
			m_thread = new Thread(Run);
			m_thread.Name = "Scheduler";
			// A background thread does not keep the process alive; Stop joins it so the final save
			// completes.
			m_thread.IsBackground = true;
			m_schedule = new Schedule();
			m_shutdownEvent = new AutoResetEvent(false);
		}
		
		public void Start()
		{
			Recorder.LogMessage(Recorder.Severity.Information, "Starting Scheduler");
			// Returns once Run has loaded and started the saved schedule, so that the tasks added,
			// looked up or removed from then on are those of that schedule.
			lock(this)
			{
				m_thread.Start();
				Monitor.Wait(this);
			}
		}

		public bool GetTask(string identifier, out Task task)
		{
			return m_schedule.GetTask(identifier, out task);
		}

		public bool AddTask(Task task)
		{
			Recorder.LogMessage(Recorder.Severity.Information, task.ToString());
			lock(this)
			{
				// Adding, starting and saving happen under one lock. If Start finds no future run,
				// the task is marked for deletion and is left out of the saved file.
				m_schedule.AddTask(task);
				task.Start();
				Serialize();
			}

			// Always true; errors from saving are logged inside Serialize.
			return true;
		}

		public bool RemoveTask(string name)
		{
			Recorder.LogMessage(Recorder.Severity.Information, "Removing task: " + name);
			
			lock(this)
			{
				if (m_schedule.StopAndRemoveTask(name))
				{
					Serialize();
					Recorder.LogMessage(Recorder.Severity.Information, "Task successfully removed");
					return true;
				}
			}
			
			return false;
		}				

		private void Run()
		{	
			Recorder.LogMessage(Recorder.Severity.Information, "Entering Scheduler::Run()");
			// The saved schedule is loaded on the scheduler thread and replaces the whole
			// in-memory schedule, under the lock that Start waits on, so that no task is added
			// before it is loaded.
			lock(this)
			{
				Monitor.Pulse(this);
				Deserialize();
				m_schedule.Start();
			}
			
			// Blocks until Stop sets the event, then stops every timer and saves the final state.
			m_shutdownEvent.WaitOne();
			m_schedule.Stop();

			Serialize();
			Recorder.LogMessage(Recorder.Severity.Information, "Exiting Scheduler::Run()");
		}

		private void Deserialize()
		{
			XmlSerializer serializer = new XmlSerializer(typeof(Schedule));

			try
			{
				using (System.IO.Stream fs = new FileStream(m_filePath, FileMode.Open, FileAccess.Read))
				{
					// On a missing file or a read failure, m_schedule keeps the empty Schedule
					// made by the constructor. XmlSerializer reports errors raised while reading
					// as InvalidOperationException.
					m_schedule = (Schedule)serializer.Deserialize(fs);
				}
			}
			catch (FileNotFoundException)
			{
				Recorder.LogMessage(Recorder.Severity.Information, "Scheduler initialized without a persistent schedule");
			}
			catch (System.Xml.XmlException e)
			{
				Recorder.LogMessage(Recorder.Severity.Error, "Schedule file is corrupted: " + e.Message);
			}
			catch (InvalidOperationException e)
			{
				Recorder.LogMessage(Recorder.Severity.Error, "Schedule file is corrupted: " + e.Message);
			}
		}
		
		private void Serialize()
		{
			try
			{
				// FileMode.Create overwrites any earlier file, so each save replaces the whole
				// schedule.
				using (System.IO.Stream fs = new FileStream(m_filePath, FileMode.Create, FileAccess.Write))
				{
					XmlSerializer serializer=new XmlSerializer(typeof(Schedule));
					serializer.Serialize(fs, m_schedule);
				}
			}
			catch (Exception e)
			{
				// Save failures are only logged, so callers continue with the in-memory schedule.
				Recorder.LogMessage(Recorder.Severity.Information, "Scheduler failed to persist its schedule: " + e.Message);
			}
		}
		
		public void Stop()
		{
			m_shutdownEvent.Set();
			m_thread.Join();
		}
	}
}
