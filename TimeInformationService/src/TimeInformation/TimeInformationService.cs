/*
 * Runs a Windows service that, before handing control to the service control manager, sets up
 * event logging, activation and time connectors and a log file, and starts a background activation
 * check, a PiT generator and a statistics collector. Main creates these shared objects in static
 * fields, and OnStart later hands the generator and statistics to a TimeGatewayService hosted
 * through WCF. The scheduler starts in OnStart and stops in OnStop. The generator and statistics
 * stop only after ServiceBase.Run returns or Main catches an exception.
 */
namespace TimeInformation
{
    using System;
    using System.Diagnostics;
    using System.Runtime.InteropServices;
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    using System.ServiceModel.Description;
    using System.ServiceProcess;
    using System.Threading;
    using ZenbeRix;

    [ServiceBehavior(IncludeExceptionDetailInFaults=true)]
    internal class TimeInformationService : ServiceBase
    {
        /// <summary>
        /// Status block passed by reference to SetServiceStatus; the shown code sets only
        /// currentState on it, so every other field keeps its default value.
        /// </summary>
        private SERVICE_STATUS m_serviceStatus;
        private ServiceHost m_selfHost;
        /// <summary>
        /// Static so that Main, which runs before any service instance exists, can create these
        /// objects and OnStart can reach them afterwards.
        /// </summary>
        private static Thread m_activationThread;
        private static Versioning.PiTGenerator m_pitGenerator;
        private static Statistics m_statistics;

        /// <summary>
        /// Native call that reports the state in the SERVICE_STATUS block to the service control
        /// manager, using the handle ServiceBase exposes.
        /// </summary>
        [DllImport("ADVAPI32.DLL", EntryPoint="SetServiceStatus")]
        public static extern bool SetServiceStatus(IntPtr hServiceStatus, ref SERVICE_STATUS lpServiceStatus);

        /// <summary>
        /// Declares that the service accepts stop and shutdown requests but not pause, continue or
        /// session-change notifications.
        /// </summary>
        public TimeInformationService()
        {
            base.CanPauseAndContinue = false;
            base.CanHandleSessionChangeEvent = false;
            base.CanShutdown = true;
            base.CanStop = true;
            base.ServiceName = "TimeInformationService";
        }

        /// <summary>
        /// Registers the source under the Application log when it is not registered yet; any
        /// exception from creating it is swallowed, so Main goes on either way.
        /// </summary>
        private static void CreateEventLogSource(string name)
        {
            if (!EventLog.SourceExists(name))
            {
                try
                {
                    EventLog.CreateEventSource(name, "Application");
                }
                catch (Exception)
                {
                }
            }
        }

        private static void Main()
        {
            string message;
            try
            {
                CreateEventLogSource("TimeInformationService");
                message = "TimeInformationService main method starting";
                EventLog.WriteEntry("TimeInformationService", message);
                EventLog.WriteEntry("TimeInformationService", "Initialize ActivationClientConnector");
                string errorMessage = "";
                // If this initialization fails, Main returns at once, so the service is never run
                // and neither the cleanup nor the exiting message below is reached.
                if (!ActivationClientConnector.Initialize("TimeInformationService", out errorMessage))
                {
                    return;
                }
                EventLog.WriteEntry("TimeInformationService", "Initialize TimeConnector");
                
                TimeConnector.Initialize();

                Recorder.LogMessage(Recorder.Severity.Information, message);
                // Log messages recorded before this call are not written to this file.
                Recorder.SetFile( Program.GetInstallPath() + "\\TimeInformationService.log" );
                Recorder.LogMessage(Recorder.Severity.Information, "Starting TimeInformationService 1.4.1.38");
                EventLog.WriteEntry("TimeInformationService", "Starting TimeInformationService 1.4.1.38");

                // Activation is checked on its own thread, so startup carries on without waiting
                // for the activation server.
                m_activationThread = new Thread(new ThreadStart(TimeInformationService.VerifyActivation));
                m_activationThread.Name = "VerifyActivation";
                m_activationThread.Start();

                EventLog.WriteEntry("TimeInformationService", "Starting PiT generator");
                Recorder.LogMessage(Recorder.Severity.Information, "Starting PiT generator");
                string timeInformationServiceRulesPath = Program.GetInstallPath() + "\\" + "RuleSetGeneral.xml";
                // The generator reads RuleSetGeneral.xml from the install folder.
                m_pitGenerator = new Versioning.PiTGenerator(timeInformationServiceRulesPath);
                m_pitGenerator.Start();

                EventLog.WriteEntry("TimeInformationService", "Starting Statistics");
                Recorder.LogMessage( Recorder.Severity.Information, "Starting Statistics");
                m_statistics = new Statistics();
                m_statistics.Start();

                Recorder.LogMessage(Recorder.Severity.Information, "Run TimeInformationService");
                // Run blocks until the service stops; OnStart reads m_statistics and
                // m_pitGenerator, so both must be created above before this call.
                ServiceBase.Run( new TimeInformationService() );
            }
            catch (Exception ex)
            {
                string exceptionMessage = "TimeInformationService main method caught an exception: " + ex;
                Recorder.LogMessage(Recorder.Severity.Error, exceptionMessage);
                EventLog.WriteEntry("TimeInformationService", exceptionMessage);
            }

            // The null checks cover an exception thrown before the generator or statistics object
            // was created.
            if(m_statistics != null)
            {
                m_statistics.Stop();
            }
            
            if(m_pitGenerator != null)
            {
                m_pitGenerator.Stop();
            }
            
            message = DateTime.Now.ToLongTimeString() + " - TimeInformationService main method exiting";
            Recorder.LogMessage(Recorder.Severity.Information, message);
            EventLog.WriteEntry("TimeInformationService", message);
        }

        protected override void OnStart(string[] args)
        {
            IntPtr serviceHandle = this.ServiceHandle;
            // Reports start-pending, then running, through the handle ServiceBase holds.
            m_serviceStatus.currentState = (int)State.SERVICE_START_PENDING;
            SetServiceStatus(serviceHandle, ref m_serviceStatus);
            EventLog.WriteEntry("TimeInformationService", "Service status is pending");
            // The gateway gets the same statistics and generator objects that Main started, and
            // the host is built around this single instance with no base addresses.
            TimeGatewayService gatewayService = new TimeGatewayService();
            gatewayService.Statistics = m_statistics;
            gatewayService.PiTGenerator = m_pitGenerator;
            m_selfHost = new ServiceHost(gatewayService, new Uri[0]);
            try
            {
                m_selfHost.Open();
                EventLog.WriteEntry("TimeInformationService", "TimeGateway service is started.");
            }
            catch (CommunicationException exception)
            {
                EventLog.WriteEntry("TimeInformationService", "Caught a communication exception: " + exception.Message);
                m_selfHost.Abort();
            }
            m_serviceStatus.currentState = (int)State.SERVICE_RUNNING;
            SetServiceStatus(serviceHandle, ref m_serviceStatus);
            // The scheduler is given the install path before Start is called.
            Scheduler.Instance().SetFilePath(Program.GetInstallPath());
            Scheduler.Instance().Start();
            EventLog.WriteEntry("TimeInformationService", "Service status is running.");
        }

        protected override void OnStop()
        {
            EventLog.WriteEntry("TimeInformationService", "TimeInformationServie is stopping.");
            // The scheduler stops before the host closes; the generator and statistics are stopped
            // later in Main, after Run returns.
            Scheduler.Instance().Stop();
            m_selfHost.Close();
            base.ExitCode = 0;
        }

        protected override void OnShutdown()
        {
            // Only writes an event log entry; no component is stopped here.
            EventLog.WriteEntry("TimeInformationService", DateTime.Now.ToLongTimeString() + " - TimeInformantionServer is shutting down.");
        }

        /// <summary>
        /// Initializes the activation connector again on this thread, then asks for the activation
        /// state until it gets one or hits an error that ends the loop.
        /// </summary>
        public static void VerifyActivation()
        {
            string errorMessage = null;
            if (!ActivationClientConnector.Initialize("TimeInformationService", out errorMessage))
            {
                return;
            }
            bool getNextActivation = true;
            while (getNextActivation)
            {
                ActivationState activationState;
                DateTime expiration;
                if (!ActivationClientConnector.GetActivationState(out activationState, out expiration, out errorMessage))
                {
                    Recorder.LogMessage(Recorder.Severity.Error, "Failed to get activation state: " + errorMessage);
                    // Only an error whose text contains "Failed to contact the activation server"
                    // keeps the loop going, with no delay, so an unreachable server is polled
                    // back-to-back; any other failure, or one with no text, ends it.
                    if (errorMessage == null || !errorMessage.Contains("Failed to contact the activation server"))
                    {
                        getNextActivation = false;
                    }
                    continue;
                }
                Recorder.LogMessage(Recorder.Severity.Information, "The activation state is " + activationState.ToString() + " and the expiration time is " + expiration.ToString());
                // One successful read of the state and expiration is enough to end the loop.
                getNextActivation = false;
            }
        }
    }
}
