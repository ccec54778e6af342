using System.Runtime.InteropServices;
using System.Diagnostics;

namespace ZenbeRix
{
  // The recorder class provides the public static method that lets the clients log messages

  /// <summary>The Recorder class is the software logging module.</summary>
  public class Recorder
  {
    /// <summary>List of the supported logging severities.</summary>
    public enum Severity
    {
      /// <summary>
      /// Passed to the native logger as plain ints, so reordering or renumbering changes what it
      /// receives.
      /// </summary>
      Info = 0,
      Warning,
      Error,
      Critical,
      // Names used by callers, at the level they mean.
      Debug = Info,
      Debug_Info = Info,
      Information = Info,
      kInformational = Info,
      kError = Error,
      Panic = Critical
    }

    [DllImport("SOLNEFEN.dll",
        CharSet = CharSet.Auto)]
    unsafe private static extern void logMessage(string fileName, int lineNumber, int severity,
      string message);

    [DllImport("SOLNEFEN.dll",
        CharSet = CharSet.Auto)]
    unsafe private static extern void setRecorderFile(string filePath);

    /// <summary>The path to the log file.</summary>
    public static void SetFile(string filePath)
    {
      setRecorderFile(filePath);
    }

    /// <summary>Logs a recorder message with a given severity.</summary>
    /// <param name="severity">The log severity.</param>
    /// <param name="message">The log message.</param>
    public static void LogMessage(Severity severity, string message)
    {
      // Frame 1 is the caller, so its file and line get logged. Without symbols the file name is
      // null and the line is 0.
      StackFrame frame = new StackFrame(1, true);
      string callerLocation = frame.GetFileName();
      if (callerLocation == null)
      {
        // Falls back to the caller's method signature when no source file is known.
        callerLocation = frame.GetMethod().ToString();
        if (callerLocation == null)
          callerLocation = "";
      }
      int lineNumber = frame.GetFileLineNumber();

      logMessage(callerLocation, lineNumber, (int)severity, message);
    }
  }
}
