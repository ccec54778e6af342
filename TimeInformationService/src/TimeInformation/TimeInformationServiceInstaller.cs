using System;
using System.ComponentModel;
using System.Configuration.Install;

using System.ServiceProcess;
using System.Diagnostics;
using Microsoft.Win32;

namespace TimeInformation
{
    /// <summary>
    /// RunInstaller(true) makes the installation tools pick up this class.
    /// </summary>
    [RunInstaller(true)]
    public class TimeInformationServiceInstaller : Installer
    {
        private ServiceInstaller m_serviceInstaller;
        private ServiceProcessInstaller m_processInstaller;

        public TimeInformationServiceInstaller()
        {
            // Instantiate the service installer object.
            m_serviceInstaller = new ServiceInstaller();
            m_processInstaller = new ServiceProcessInstaller();

            // Specify that the service is to run under the context
            // of the LocalSystem account.
            m_processInstaller.Account = ServiceAccount.LocalSystem;

            // Start the service automatically with the system.
            m_serviceInstaller.StartType = ServiceStartMode.Automatic;
            // Unqiue name for the service.
            m_serviceInstaller.ServiceName = "TimeInformationService";

            // Add our service installer to the process service installer.
            Installers.Add(m_serviceInstaller);
            Installers.Add(m_processInstaller);

            // The service's registry key exists only after installation, so the description is
            // written on Committed.
            this.Committed += new InstallEventHandler(CommittedEventHandler);
        }

        private void CommittedEventHandler(object sender, InstallEventArgs arguments)
        {
            try
            {
                // Any missing key yields null. The exception this raises is logged as a warning
                // and does not roll back the install.
                using (RegistryKey system = Registry.LocalMachine.OpenSubKey("System"))
                using (RegistryKey currentControlSet = system.OpenSubKey("CurrentControlSet"))
                using (RegistryKey services = currentControlSet.OpenSubKey("Services"))
                using (RegistryKey key = services.OpenSubKey(m_serviceInstaller.ServiceName, true))
                    key.SetValue("Description", "Provides a WCF interface to the system services used by TimeTraveler");
            }
            catch (Exception e)
            {
                EventLog.WriteEntry("TimeInformationService", "Failed to set the service description in the registry: " + e.ToString(), EventLogEntryType.Warning);
            }
        }
    }
}
