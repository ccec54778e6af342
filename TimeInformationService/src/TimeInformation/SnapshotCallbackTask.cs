/*
 * When its task fires, creates a snapshot of one volume through TimeConnector.CreateSnapshot. It
 * is the callback that TimeBasedTask tasks invoke, and its identifier is the volume name, so the
 * Scheduler finds and removes tasks by volume. It is stored as a CallbackTask element inside the
 * owning task's XML, and TimeBasedTask.ReadXml rebuilds it with the parameterless constructor.
 */
using System.Configuration.Install;
using System.Security.Principal;
using ZenbeRix;
using System.Xml.Serialization;
using System.Xml;
using System.Xml.Schema;

namespace TimeInformation
{
	public partial class Scheduler
	{
		public class SnapshotCallbackTask : TaskCallback
		{
			private string			m_volumeName;
			
			public SnapshotCallbackTask()
			{
			}
			
			public SnapshotCallbackTask(string volumeName)
			{
				m_volumeName = volumeName;
			}

			public void Run(string taskName)
			{
				Recorder.LogMessage(Recorder.Severity.Information, "Executing task " + taskName);
				string snapshotId;
				string resultDescription;
				int attempts = 0;
				bool success = false;

				
				// Only an "Operation timeout" result counts as a retry, up to three calls in all;
				// for example, three timeouts give three calls, then the task gives up. Any other
				// failure sets attempts to 3 and ends the loop after one call.
				while ((success == false) && (attempts < 3))
				{
					Recorder.LogMessage(Recorder.Severity.Information, "Creating snapshot for task " + taskName);
					
					success = TimeConnector.CreateSnapshot(m_volumeName, WcfSnapshotInformation.TriggerType.ScheduleEvent, taskName, out snapshotId, out resultDescription);
					if (!success)
					{
						Recorder.LogMessage(Recorder.Severity.Warning, "CreateSnapshot failed: " + resultDescription);
						if (resultDescription == "Operation timeout")
						{
							++attempts;
						}
						else
						{
							attempts = 3; // Get out, just stop retrying
						}
					}
				}

				if (success)
				{
					Recorder.LogMessage(Recorder.Severity.Information, "Snapshot was successfully created on volume " + m_volumeName);
				}
				else
				{
					Recorder.LogMessage(Recorder.Severity.Error, "Giving up trying to create snapshot for task " + taskName);
				}
			}

			public string Identifier()
			{
				return m_volumeName;
			}

			// IXmlSerializable interface methods
			public XmlSchema GetSchema()
			{
				return null;
			}

			public void WriteXml(XmlWriter xmlWriter)
			{
				// The type attribute is what TimeBasedTask.ReadXml checks to decide which callback
				// class to build.
				xmlWriter.WriteStartElement("CallbackTask");
				xmlWriter.WriteAttributeString("type", "SnapshotCallbackTask");
				xmlWriter.WriteElementString("m_volumeName", m_volumeName);
				xmlWriter.WriteEndElement();
			}
			
			public void ReadXml(System.Xml.XmlReader xmlReader)
			{
				xmlReader.Read();
				xmlReader.ReadStartElement("m_volumeName");
				m_volumeName = xmlReader.ReadContentAsString();
				xmlReader.ReadEndElement();
			}

		}
	}
}
