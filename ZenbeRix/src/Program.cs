using System;
using System.Reflection;
using Microsoft.Win32;

namespace ZenbeRix
{
  /// <summary>The Program class provides helper functions relating to this executable.</summary>
  public class Program
  {
    /// <summary>Gets the path to the log file beside the executable.</summary>
    /// <returns>The path.</returns>
    public static string GetLogFilePath()
    {
      string path = GetProgramPath();

      // Replaces the file's extension, whatever its case: "C:\App\Tool.exe" and
      // "C:\App\Tool.EXE" both become "C:\App\Tool.log".
      return System.IO.Path.ChangeExtension(path, ".log");
    }

    /// <summary>Gets the install path.</summary>
    /// <remarks>Should match the ProductInstallDir in the installer files.</remarks>
    /// <returns></returns>
    public static string GetInstallPath()
    {
      string dir = null;

      try
      {
        // OpenSubKey returns null when the key is absent, which is handled below.
        using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Bears on the Loose\TimeTraveler"))
        if (key != null)
        {
          // A value that is not a string throws InvalidCastException, which is caught and leads to
          // the fallback.
          dir = (string)key.GetValue("InstallDir");
        }
      }
      catch (Exception e)
      {
        Recorder.LogMessage(Recorder.Severity.Warning,
          "Failed to get TimeTraveler registry key form HCLM: " + e);
      }
      // The default is used when the key or value is missing or could not be read.
      if (null == dir)
        dir = @"C:\Program Files\Bears on the Loose\TimeTraveler";

      return dir;
    }

    /// <summary>Gets the program path.</summary>
    /// <returns></returns>
    private static string GetProgramPath()
    {
      // The first module's FullyQualifiedName is the file path it was loaded from.
      Module[] mods = Assembly.GetExecutingAssembly().GetModules(false);

      return mods[0].FullyQualifiedName;
    }
  }
}
