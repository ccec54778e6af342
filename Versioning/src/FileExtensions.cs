/*
 * Builds a map from each file extension registered under HKEY_CLASSES_ROOT (subkeys whose names
 * begin with a dot) to its description and icon, filled once by the constructor. For each
 * extension, the default value names a class key. That key's default value gives the description,
 * and its DefaultIcon subkey's default value gives the icon.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using ZenbeRix;


namespace Versioning
{
	public struct FileExtension
	{
		private string m_description;
		private string m_icon;

		public string Description { get { return m_description; } set { m_description = value; } }
		public string Icon { get { return m_icon; } set { m_icon = value; } }
	}
	public class FileExtensions : Dictionary<string, FileExtension>
	{
		public FileExtensions()
			: base()
		{
			Initialize();
		}

		private void Initialize()
		{
			// initialize the list of known file extensions installed on the current machine
			try
			{
				RegistryKey classesKey = Registry.ClassesRoot;
				string[] subKeys = classesKey.GetSubKeyNames();
				foreach (string key in subKeys)
				{
					if (key.StartsWith("."))
					{
						FileExtension ext = new FileExtension();
						RegistryKey extKey = classesKey.OpenSubKey(key);
						if (extKey != null)
						{
							// file extension name
							string className = extKey.GetValue("") as string;
							if (className != null)
							{
								// file extension description and icon
								RegistryKey classKey = classesKey.OpenSubKey(className);
								if (classKey != null)
								{
									// description
									ext.Description = classKey.GetValue("") as string;
									// icon
									RegistryKey iconKey = classKey.OpenSubKey("DefaultIcon");
									if (iconKey != null)
									{
										ext.Icon = iconKey.GetValue("") as string;
									}
								}
							}
							// Added even when no class name or class key is found, which leaves
							// Description and Icon null.
							this[key] = ext;
						}
					}
				}
			}
			catch (Exception e)
			{
				// An exception ends the scan, so the map keeps only the extensions read before it.
				Recorder.LogMessage(Recorder.Severity.Error, "FileExtensions.Initialize failed: " + e.ToString());
			}
		}
	}
}
