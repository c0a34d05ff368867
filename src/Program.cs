/*
 * Runs the service when started with no arguments. Otherwise it treats the first argument as
 * -start or -stop and uses the service control manager to control the installed service named
 * Fenlenor, waiting up to 30 seconds for it to reach the new state. Other arguments do nothing.
 */
using System;
using System.Security.Principal;
using System.ServiceProcess;

namespace ElraNex
{
    internal static class Program
    {
        private const string ServiceName = "Fenlenor";
        /// <summary>
        /// Upper bound on each WaitForStatus call below.
        /// </summary>
        private static readonly TimeSpan ServiceTimeout = TimeSpan.FromSeconds(30);

        private static void Main(string[] args)
        {
            // With no arguments the process hosts the service itself rather than acting as a
            // controller.
            if (args.Length == 0)
            {
                RunAsService();
                return;
            }
            HandleCommandLineArgs(args[0]);
        }

        private static void RunAsService()
        {
            ServiceBase.Run(new ElraNex());
        }

        private static void HandleCommandLineArgs(string argument)
        {
            try
            {
                using (var service = new ServiceController(ServiceName))
                {
                    // Matching ignores case, so -START also works; an unrecognised argument falls
                    // through with no action.
                    switch (argument.ToLowerInvariant())
                    {
                        case "-start":
                            StartService(service);
                            break;
                        case "-stop":
                            StopService(service);
                            break;
                    }
                }
            }
            catch (InvalidOperationException ex) when (ex.Message.Contains("not found"))
            {
                // Service not installed - nothing to do
            }
            catch (System.ComponentModel.Win32Exception)
            {
                // User denied elevation - nothing to do
            }
        }

        private static void StartService(ServiceController service)
        {
            // A service that is already running is skipped, so repeated -start calls do nothing.
            if (service.Status != ServiceControllerStatus.Running)
            {
                service.Start();
                service.WaitForStatus(ServiceControllerStatus.Running, ServiceTimeout);
            }
        }

        private static void StopService(ServiceController service)
        {
            // Stop is sent to any service that is not already Stopped, and the call then blocks
            // until the service stops or the timeout passes.
            if (service.Status != ServiceControllerStatus.Stopped)
            {
                service.Stop();
                service.WaitForStatus(ServiceControllerStatus.Stopped, ServiceTimeout);
            }
        }
    }
}
