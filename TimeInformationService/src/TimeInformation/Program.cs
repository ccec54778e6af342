/*
 * Runs the time information service as a console process. It initializes TimeConnector and the log
 * file, starts the shared Scheduler, then builds one TimeGatewayService object and hands it the
 * Statistics and PiTGenerator it forwards to. That object is hosted over net.tcp with transport
 * security, plus a TCP metadata endpoint. The activation-check thread, the generator and the
 * statistics thread start before the host opens, and the process then waits for Enter. After the
 * host closes, or after a CommunicationException, Statistics, PiTGenerator and Scheduler are
 * stopped in that order.
 */
using System;

using System.ServiceModel;
using System.ServiceModel.Description;
using System.Threading;
using System.Security.Principal;
using ZenbeRix;

using Versioning;

namespace TimeInformation
{
    class Program
    {
        static void Main(string[] args)
        {
            // These are declared outside the try so the cleanup after the catch can reach them;
            // each one stays null if its step was never reached, and the null checks below skip
            // it.
            Scheduler.Scheduler scheduler = null;
            ServiceHost host = null;
            Statistics statistics = null;
            PiTGenerator pitGenerator = null;
            Thread verifyActivation = null;

            try
            {
                // TimeConnector is initialized first because the statistics thread and most
                // gateway methods call into it.
                TimeConnector.Initialize();

                Recorder.SetFile(ZenbeRix.Program.GetInstallPath() + "\\TimeInformationService.log");
                Recorder.LogMessage(Recorder.Severity.Debug_Info, "Starting TimeInformationService 1.4.1.38");

                scheduler = Scheduler.Scheduler.Instance();
                scheduler.SetFilePath(ZenbeRix.Program.GetInstallPath());
                scheduler.Start();

                // Create a URI to serve as the base address.
                Uri baseAddress = new Uri("net.tcp://localhost:8000");

                // start a thread to execute VerifyActivation periodically
                verifyActivation = new Thread(new ThreadStart(TimeInformationService.VerifyActivation));
                // The thread is only created here; it is started together with the other workers
                // just before the host opens.
                verifyActivation.Name = "VerifyActivation";

                string installPath = ZenbeRix.Program.GetInstallPath();
                
                string setFileName = installPath + "\\RuleSetGeneral.xml";
                pitGenerator = new PiTGenerator(setFileName);
                
                statistics = new Statistics();

                // The service is a single pre-built instance, which ServiceHost accepts because
                // TimeGatewayService is marked InstanceContextMode.Single; every client call
                // reaches this one object.
                TimeGatewayService service = new TimeGatewayService();
                service.Statistics = statistics;
                service.PiTGenerator = pitGenerator;

                host = new ServiceHost(service, baseAddress);

                NetTcpBinding tcpSecureNameSolver = new NetTcpBinding();
                tcpSecureNameSolver.Security.Mode = SecurityMode.Transport;

                // Add an endpoint for TCP bindings.
                host.AddServiceEndpoint(typeof(ITimeGateway), tcpSecureNameSolver, "TimeGatewayService");

                // Enable metadata publishing.
                ServiceMetadataBehavior smb = new ServiceMetadataBehavior();
                smb.HttpGetEnabled = false;
                host.Description.Behaviors.Add(smb);
                host.AddServiceEndpoint("IMetadataExchange",
                        MetadataExchangeBindings.CreateMexTcpBinding(),
                        "mex");

                // The workers start before Open, so by the time clients can connect the statistics
                // thread is already loading Statistics.xml.
                verifyActivation.Start();        
                pitGenerator.Start();
                statistics.Start();
                host.Open();

                // The info for the user on the server console.
                Console.WriteLine("The service is ready.");
                Console.WriteLine("Press <ENTER> to terminate service.");
                Console.WriteLine();
                // ReadLine blocks this thread only; WCF keeps serving calls on its own threads
                // until Enter is pressed.
                Console.ReadLine(); // Close the ServiceHost.                    
                host.Close();
            }
            catch (CommunicationException e)
            {
                Console.WriteLine("An exception occurred: {0}", e.Message);
                if (host != null && host.State == CommunicationState.Opened)
                {
                    // Abort drops the host without the graceful close that just failed.
                    host.Abort();
                }
            }
            // Stopping Statistics joins its thread, which writes Statistics.xml before it returns.
            if (statistics != null)
            {
                statistics.Stop();
            }
            if ( pitGenerator != null )
            {
                pitGenerator.Stop();
            }
            if (scheduler != null)
            {
                scheduler.Stop();
            }
        }
    }
}
