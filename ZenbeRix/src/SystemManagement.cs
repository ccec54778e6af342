/*
 * Reboots the machine by asking WMI to run Win32Shutdown on each operating-system instance.
 */
using System;
using System.Management;

namespace ZenbeRix
{
  public class SystemManagement
  {
    public static bool Reboot()
    {
      ManagementClass sysOS = new ManagementClass("Win32_OperatingSystem");
      sysOS.Get();
      // Shutting down requires a privilege that WMI only enables when asked.
      sysOS.Scope.Options.EnablePrivileges = true;

      ManagementBaseObject sysOSParams = sysOS.GetMethodParameters("Win32Shutdown");
      sysOSParams["Flags"] = "6";
      sysOSParams["Reserved"] = "0";

      foreach (ManagementObject manOperatingSystem in sysOS.GetInstances())
      {
        manOperatingSystem.InvokeMethod("Win32Shutdown",
                        sysOSParams, null);
      }

      // True is returned without checking what InvokeMethod returned.
      return true;
    }
  }
}
