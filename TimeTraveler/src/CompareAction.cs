using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Resources;
using System.Windows.Forms;

namespace TimeTraveler
{
	/// <summary>
	/// This gets data for the compare action using an association with the
	/// two paths. History paths must have the time as the second component
	/// in the path. This uses the folder association for folders if it exists 
	/// and the extension or file association for files if they exist.
	/// </summary>
	internal class CompareAction
	{
		private static ComponentResourceManager s_resources = new ComponentResourceManager (typeof (TimeTraveler));

		#region Private Static Methods ----------------------------------------
		[SuppressMessage ("Microsoft.Security", "CA2122:DoNotIndirectlyExposeMethodsWithLinkDemands", Justification="Firing up processes requires full trust but caller is trusted.")]
		[SuppressMessage ("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification="Exceptions displayed to the user via message box.")]
		public static void Compare (string source, string destination, string time1, string time2)
		{
			// Null or empty paths make the compare silently do nothing.
			if (!string.IsNullOrEmpty (source) && !string.IsNullOrEmpty (destination))
			{
				try
				{
					// Forward slashes are normalized so attribute checks and the tool's command
					// line see the system's separators.
					source = source.Replace ('/', Path.DirectorySeparatorChar);
					destination = destination.Replace ('/', Path.DirectorySeparatorChar);

					Item item = null;

					// The source path decides folder versus file; a missing source throws
					// FileNotFoundException, handled below.
					if ((File.GetAttributes (source) & FileAttributes.Directory) == FileAttributes.Directory)
					{
						item = Association.Instance.GetItem ("folder");
						if (item == null)
						{
							MessageBox.Show (s_resources.GetString ("NoComparisonProgramForFolder"));
							return;
						}
					}
					else
					{
						// The extension is taken from the destination, stripped of its dot, so
						// "a.txt" looks up "txt"; with no match the generic "file" association is
						// used.
						string extension = Path.GetExtension (destination);
						if (!string.IsNullOrEmpty (extension) && extension [0] == '.')
						{
							extension = extension.Substring (1, extension.Length - 1);
						}

						item = Association.Instance.GetItem (extension);
						if (item == null)
						{
							item = Association.Instance.GetItem ("file");
						}

						if (item == null)
						{
							MessageBox.Show (s_resources.GetString ("NoComparisonProgramForFile"));
							return;
						}
					}

					string comparisonCommand = GetComparisonCommand (item, source, destination, time1, time2);
					Trace.TraceInformation ("Comparison command is " + comparisonCommand);
					ProcessStartInfo startInfo = new ProcessStartInfo ();
					// Without an executable, or for WinWord.exe, the command line is split at the
					// first space after its program into program and arguments; a command with no
					// such space cannot be split and is reported as incorrect.
					if (string.IsNullOrEmpty (item.m_executable) || item.m_executable == "WinWord.exe")
					{						
						// The process start method will not correctly parse the filename if quotes
						// are used if an explicit filename is given. So if we have a command parameter
						// and not an executable we need to split the command arguments apart, after
						// a quoted program path, whose quotes are dropped.
						int index = comparisonCommand.IndexOf(' ', comparisonCommand.StartsWith ("\"") ? Math.Max (comparisonCommand.IndexOf ('"', 1), 0) : 0);
						if (index != -1)
						{
							startInfo.FileName = comparisonCommand.Substring (0, index).Trim ('"');
							startInfo.Arguments = comparisonCommand.Substring (index + 1, comparisonCommand.Length - index - 1);
						}
						else
						{
							MessageBox.Show (s_resources.GetString ("IncorrectComparisonProgram"));
							return;
						}
					}
					else
					{
						startInfo.FileName = item.m_executable;
						// Removing the executable name from the command leaves only the arguments,
						// since FileName already names the program.
						startInfo.Arguments = comparisonCommand.Replace (item.m_executable, "");
					}
					startInfo.UseShellExecute = false;
					Process.Start (startInfo);
				}
				catch (FileNotFoundException e)
				{
					Trace.TraceError (e.ToString ());
							
					string path = e.FileName;
					if (TimePath.IsHistoryPath (path))
					{
						// Picks the time that belongs to whichever path was missing; anything
						// other than the source is taken to be the destination.
						string time = (path == source) ? time1 : time2;
						MessageBox.Show (string.Format (s_resources.GetString ("FileDidNotExist"), TimePath.PathWithoutHistory (path), time));
					}
					else
					{
						MessageBox.Show (string.Format (s_resources.GetString ("FileDoesNotExist"), path));
					}
				}
				catch (Exception e)
				{
					MessageBox.Show (string.Format (s_resources.GetString ("FailedComparisonProgramLaunch"), e.Message));
					Trace.TraceInformation (string.Format (s_resources.GetString ("LogException"), e.ToString ()));
				}
			}
		}

		/// <summary>
		/// Builds the command line: with no configured command it is executable "source"
		/// "destination"; otherwise placeholders are filled in. With neither, the result is empty.
		/// </summary>
		private static string GetComparisonCommand (Item item, string source, string destination, string time1, string time2)
		{
			source = TimePath.RemoveEndingSeparator (source);			
			destination = TimePath.RemoveEndingSeparator (destination);

			string command = item.m_command;
			if (string.IsNullOrEmpty (command))
			{
				string executable = item.m_executable;
				if (string.IsNullOrEmpty (executable))
				{
					command = string.Empty;
				}
				else
				{
					command = executable + ' ' + "\"" + source + "\"" + ' ' + "\"" + destination + "\"";
				}
			}
			else
			{
				string path = TimePath.PathWithoutHistory (destination);
				// PathWithoutHistory may leave a trailing separator, so it is trimmed again
				// afterwards.
				path = TimePath.RemoveEndingSeparator (path);	// this needs to be after PathWithoutHistory
				command = command.Replace ("<path>", path);

				// The path placeholders are wrapped in quotes so paths with spaces stay single
				// arguments.
				command = command.Replace ("<path1>", "\"" + source + "\"");
				command = command.Replace ("<path2>", "\"" + destination + "\"");

				// A null time leaves its placeholder in the command unchanged.
				if (time1 != null)
				{
					command = command.Replace ("<time1>", time1);
				}

				if (time2 != null)
				{
					command = command.Replace ("<time2>", time2);
				}
			}

			return command;
		}
		#endregion
	}
}
