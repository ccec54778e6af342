using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ZenbeRix;

namespace Versioning
{
	public class Command
	{
		/// <summary>
		/// Window in which a repeat notice for the same file is dropped: one minute.
		/// </summary>
		private static TimeSpan c_repeatTime = new TimeSpan(0, 1, 0);
		private static Dictionary<string, DateTime> m_files;
		private static Mutex m_lock;
		private bool m_processFile = true;

		static Command()
		{
			// A named mutex, so the shared file table is guarded across processes as well as
			// threads.
			m_lock = new Mutex(false, "Versioning.Command");
			m_files = new Dictionary<string, DateTime>();
		}
		public Command()
		{
		}
		public virtual string CommandName
		{
			get { return "Command"; }
		}
		public bool ProcessFile 
		{
			get { return m_processFile; }
			set { m_processFile = value; } 
		} 
		/// <summary>
		/// Lower-cases the change text without its trailing word (the part after the last space)
		/// and turns slashes and mixed slash pairs into single backslashes.
		/// </summary>
		public static string GetFileNameFromChange(string change)
		{
			string fileName = null;
			int index = change.LastIndexOf(' ');
			if (index != -1)
			{
				fileName = change.Substring(0, index);
			}
			fileName = (fileName ?? change).ToLower();
			fileName = fileName.Replace('/', '\\');
			//Replace only forward slash - / scenarios
			fileName = fileName.Replace("//", "\\");
			//Replace only back slash - \ scenarios
			fileName = fileName.Replace("/\\", "\\");
			//Replace only  - \/ scenarios 
			fileName = fileName.Replace("\\/", "\\");
			return fileName;
		}
		/// <summary>
		/// Sets ProcessFile false when the same name was seen less than a minute ago or lies in
		/// System Volume Information. The time is refreshed on every notice, so steady repeats stay
		/// dropped.
		/// </summary>
		public virtual void Execute(string rule)
		{
			m_processFile = true;
			// ignore duplicate file names for the window of repeatTime
			DateTime now = DateTime.Now;
			string fileName = GetFileNameFromChange(rule);
			//
			//find rule inculding word "system volume information" 
			//
			int index = fileName.IndexOf(@"system volume information");
			
			//
			//exclude files from the "system volume information" folder
			//
			if (3 == index)
			{
				m_processFile = false;
				Recorder.LogMessage(Recorder.Severity.Information, "Ignoring file from <System Volume Information> folder");
				return;
			}

			if (fileName != null)
			{
				m_lock.WaitOne();
				try
				{
					if (m_files.ContainsKey(fileName) && now - m_files[fileName] < c_repeatTime)
					{
						m_processFile = false;
					}
					m_files[fileName] = now;

					// Entries older than the window are pruned on each call, which keeps the table
					// bounded by recent activity.
					List<string> removals = new List<string>();
					// remove all files we have no saved information about.
					foreach (KeyValuePair<string, DateTime> pair in m_files)
					{
						if (now - pair.Value > c_repeatTime)
						{
							removals.Add(pair.Key);
						}
					}
					foreach (string key in removals)
					{
						m_files.Remove(key);
					}
				}
				finally
				{
				    m_lock.ReleaseMutex();
				}
			}
		}
	}
}
