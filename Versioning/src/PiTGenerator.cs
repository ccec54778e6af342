/*
 * Loads rule sets from an XML configuration file, starts an algorithm for each on a worker thread,
 * and swaps in new configurations supplied as streams. Start creates the worker, which reads and
 * validates the file unless already configured, initializes the rule sets, then blocks on an event
 * until Stop signals shutdown. Stop joins the worker and terminates the algorithms. A named mutex
 * guards the rule sets and the file; a Mutex can be re-entered by its owning thread, so
 * SetVersioningInfo can call ReadConfiguration while holding it.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using System.Threading;
using ZenbeRix;

namespace Versioning
{
	public class PiTGenerator
	{
		private Thread m_thread;
		private EventWaitHandle m_event;
		private bool m_shutdown;
		private RuleSets m_ruleSets;
		private string m_configurationPath;
		private bool m_started;
		private bool m_configured;
		/// <summary>
		/// A named system mutex, so other holders of the same name also contend for it.
		/// </summary>
		private Mutex m_mutex;

		public PiTGenerator(string configurationFile)
		{
			m_configurationPath = configurationFile;
			m_mutex = new Mutex(false, "PiTGenerator");
		}

		#region Properties
		public RuleSets RuleSets
		{
			get
			{
				return m_ruleSets;
			}
		}
		#endregion

		#region Configuration
		/// <summary>
		/// Serializes the current rule sets into a new stream rewound to position 0 for the caller.
		/// On other exceptions the stream becomes null and the failure is logged, not thrown.
		/// </summary>
		public void GetVersioningInfo(out MemoryStream stream)
		{
			stream = null;

			try
			{
				m_mutex.WaitOne();

				stream = new MemoryStream();
				XmlSerializer xmlSerializer = new XmlSerializer(typeof(RuleSets));
				xmlSerializer.Serialize(stream, m_ruleSets);
				stream.Position = 0;
			}
			catch (OutOfMemoryException)
			{
			}
			catch (Exception e)
			{
				stream = null;
				Recorder.LogMessage(Recorder.Severity.Information, "PiTGenerator.GetVersioningInfo failed: " + e.ToString());
			}
			finally
			{
				m_mutex.ReleaseMutex();
			}
		}

		/// <summary>
		/// The stream goes to &lt;path&gt;.tmp and is checked by ReadConfiguration without
		/// replacing the live rule sets. Then the old file becomes &lt;path&gt;.backup and the temp
		/// file takes its name. Failures are logged and rethrown, so the worker restarts and loads
		/// the new file only on success.
		/// </summary>
		public void SetVersioningInfo(MemoryStream stream)
		{
			string backupFile = m_configurationPath + ".backup";
			string tempFile = m_configurationPath + ".tmp";
			try
			{
				m_mutex.WaitOne();

				// create temp file and fill with the configuration
				Stream outFile = new FileStream(tempFile, FileMode.Create);
				stream.Position = 0;
				stream.WriteTo(outFile);
				stream.Close();
				outFile.Close();

				// Verify configuration by attempting to load it.
				ReadConfiguration(tempFile, false);

				if (File.Exists(backupFile))
				{
					File.Delete(backupFile);
				}

				// A first save has no configuration to back up.
				if (File.Exists(m_configurationPath))
					File.Move(m_configurationPath, backupFile);
				File.Delete(m_configurationPath);
				File.Move(tempFile, m_configurationPath);
			}
			catch (OutOfMemoryException)
			{
				throw;	
			}
			catch (Exception e)
			{
				Recorder.LogMessage(Recorder.Severity.Error, e.ToString());
				throw;
			}
			finally
			{
				RestoreBackupAndDeleteTempFile(backupFile, tempFile);

				m_mutex.ReleaseMutex();
			}
			// Restarted once the mutex is released: Stop waits for the worker, which takes the
			// mutex as it reads the configuration.
			Stop();
			Start();
		}

		/// <summary>
		/// If the configuration file is missing, for example because a move failed partway, the
		/// backup is moved back into place; otherwise the backup is deleted. Errors are logged, not
		/// thrown, so the caller's finally block still releases the mutex.
		/// </summary>
		private void RestoreBackupAndDeleteTempFile(string backupFile, string tempFile)
		{
			try
			{
				if (File.Exists(backupFile))
				{
					if (!File.Exists(m_configurationPath))
					{
						File.Move(backupFile, m_configurationPath);
					}
					else
					{
						File.Delete(backupFile);
					}
				}
				if (File.Exists(tempFile))
				{
					File.Delete(tempFile);
				}
			}
			catch (OutOfMemoryException)
			{
			}
			catch (Exception e)
			{
				Recorder.LogMessage(Recorder.Severity.Error, e.ToString());
			}
		}

		/// <summary>
		/// Other failures are rethrown as a VersioningException carrying the original message, and
		/// the file is closed in every case.
		/// </summary>
		private RuleSets ReadFile(string path)
		{
			FileStream inFile = null;
			RuleSets ruleSets = null;

			try
			{
				Recorder.LogMessage(Recorder.Severity.Information, "Read configuration");
				inFile = new FileStream(path, FileMode.Open);
				XmlSerializer xmlSerializer = new XmlSerializer(typeof(RuleSets));
				ruleSets = (RuleSets)xmlSerializer.Deserialize(inFile);
			}
			catch (OutOfMemoryException)
			{
			}
			catch (Exception e)
			{
				throw new VersioningException("Configuration failed: " + e.Message);
			}
			finally
			{
				if (inFile != null)
				{
					inFile.Close();
				}
			}
			return ruleSets;
		}

		/// <summary>
		/// Throws on the first invalid rule set. With replace false it only checks the file; with
		/// replace true it also makes the file the live configuration and its path the one reread
		/// on the next Start.
		/// </summary>
		public void ReadConfiguration(string path, bool replace)
		{
			try 
			{
				Recorder.LogMessage(Recorder.Severity.Information, "Validate rule sets");
				m_mutex.WaitOne();

				// Read configuration
				RuleSets ruleSets = ReadFile(path);
				if (ruleSets != null)
				{
					// validate each rule set
					foreach (RuleSet ruleSet in ruleSets)
					{
						ruleSet.Validate();
					}
					// if successful keep it.
					if (replace)
					{
						m_ruleSets = ruleSets;
						m_configurationPath = path;
						m_configured = true;
					}
				}
			}
			catch (OutOfMemoryException)
			{
			}
			catch (Exception e)
			{
				Recorder.LogMessage(Recorder.Severity.Error, e.ToString());
				throw;
			}
			finally
			{
				m_mutex.ReleaseMutex();
			}
		}

		public void WriteConfiguration(string path)
		{
			FileStream outFile = null;
			try
			{
				m_mutex.WaitOne();

				outFile = new FileStream(path, FileMode.Create);
				XmlSerializer xmlSerializer = new XmlSerializer(typeof(RuleSets));
				xmlSerializer.Serialize(outFile, m_ruleSets);
			}
			catch (OutOfMemoryException)
			{
			}
			catch (Exception e)
			{
				throw new VersioningException("Configuration failed: " + e.Message);
			}
			finally
			{
				if (outFile != null)
				{
					outFile.Close();
				}
				m_mutex.ReleaseMutex();
			}
		}
		#endregion

		#region Threading
		/// <summary>
		/// Clearing m_configured makes the new worker reread the configuration file. A fresh thread
		/// is made each time, because a Thread cannot be started twice.
		/// </summary>
		public void Start()
		{
			Recorder.LogMessage(Recorder.Severity.Information, "Starting PiTGenerator");
			m_configured = false;
			CreateThread();
			m_thread.Start();
			m_started = true;
		}

		/// <summary>
		/// Returns at once if Start was never called; algorithms are terminated only after the
		/// worker has finished starting them.
		/// </summary>
		public void Stop()
		{
			if (!m_started)
			{
				return;
			}
			Recorder.LogMessage(Recorder.Severity.Information, "Stopping PiTGenerator");
			try
			{
				// The worker is joined before the mutex is taken, as it takes the mutex itself
				// while it reads the configuration and starts the algorithms.
				m_shutdown = true;
				m_event.Set();
				m_thread.Join();
				m_mutex.WaitOne();

				if (m_ruleSets != null)
				{
					Recorder.LogMessage(Recorder.Severity.Information, "Terminating rule sets");
					foreach (RuleSet ruleSet in m_ruleSets)
					{
						ruleSet.Terminate();
					}
				}
			}
			catch (OutOfMemoryException)
			{
			}
			catch (Exception e)
			{
				Recorder.LogMessage(Recorder.Severity.Error, e.ToString());
			}
			finally
			{
				m_mutex.ReleaseMutex();
			}
		}

		private void CreateThread()
		{
			m_shutdown = false;
			m_thread = new Thread(Run);
			m_thread.Name = "PiTGenerator";
			// Auto-reset, so each Set releases one wait and the event returns to unsignaled.
			m_event = new EventWaitHandle(false, EventResetMode.AutoReset, "PiTGeneratorEvent");
		}

		/// <summary>
		/// An exception from one rule set is logged and leaves the later ones without an algorithm.
		/// </summary>
		private void Initialize()
		{
			if (m_ruleSets == null)
			{
				return;
			}
			try
			{
				m_mutex.WaitOne();

				foreach (RuleSet ruleSet in m_ruleSets)
				{
					ruleSet.Initialize();
				}
			}
			catch (OutOfMemoryException)
			{
			}
			catch (Exception e)
			{
				Recorder.LogMessage(Recorder.Severity.Information, "Failed to get volumeInformation: " + e.Message);
				return;
			}
			finally
			{
				m_mutex.ReleaseMutex();
			}
		}
		/// <summary>
		/// A configuration failure is only logged; Initialize then does nothing if no rule sets
		/// were ever loaded. Wakeups are ignored until Stop sets m_shutdown.
		/// </summary>
		private void Run()
		{
			if (!m_configured)
			{
				try
				{
					ReadConfiguration(m_configurationPath, true);
				}
				catch (OutOfMemoryException)
				{
				}
				catch (Exception e)
				{
					Recorder.LogMessage(Recorder.Severity.Error, e.ToString());
				}
			}
			Initialize();

			while (m_event.WaitOne())
			{
				if (m_shutdown)
				{
					break;
				}
			}
		}
		#endregion

		#region Pass thru functions
		/// <summary>
		/// Forwards to the rule sets once a configuration is loaded; before that the call has no
		/// effect.
		/// </summary>
		public void Suspend(string drive)
		{
			if (m_ruleSets != null)
			{
				m_ruleSets.Suspend(drive);
			}
		}

		public void Resume(string drive)
		{
			if (m_ruleSets != null)
			{
				m_ruleSets.Resume(drive);
			}
		}
		#endregion
	}
}
