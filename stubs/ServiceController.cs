// Stand-in for the Windows service control manager, built only off Windows. The service it
// controls is this program itself, run by mono-service with its pid in a lock file named after
// the service in the temp folder.
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;

namespace System.ServiceProcess
{
    public class ServiceController : IDisposable
    {
        private const int SIGTERM = 15;

        private readonly string _lockPath;

        public ServiceController(string name)
        {
            _lockPath = Path.Combine(Path.GetTempPath(), name + ".lock");
        }

        public ServiceControllerStatus Status
        {
            get
            {
                // Signal 0 only asks whether the process named in the lock file is alive.
                int pid = ReadLock();
                return pid > 0 && kill(pid, 0) == 0
                    ? ServiceControllerStatus.Running
                    : ServiceControllerStatus.Stopped;
            }
        }

        public void Start()
        {
            // mono-service will not start while a lock file left by a killed host exists.
            if (Status == ServiceControllerStatus.Stopped)
                File.Delete(_lockPath);

            string exe = Assembly.GetEntryAssembly().Location;
            var startInfo = new ProcessStartInfo("mono-service",
                $"-l:\"{_lockPath}\" -d:\"{Path.GetDirectoryName(exe)}\" \"{exe}\"")
            {
                UseShellExecute = false
            };
            using (Process host = Process.Start(startInfo))
            {
                host.WaitForExit();
            }
        }

        public void Stop()
        {
            // mono-service calls OnStop on SIGTERM. Pid 0 would signal this process's own group.
            int pid = ReadLock();
            if (pid > 0)
                kill(pid, SIGTERM);
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            DateTime deadline = DateTime.UtcNow + timeout;
            while (Status != desiredStatus)
            {
                if (DateTime.UtcNow > deadline)
                    throw new System.ServiceProcess.TimeoutException($"Timed out waiting for {desiredStatus}.");
                Thread.Sleep(100);
            }
        }

        public void Dispose()
        { }

        private int ReadLock()
        {
            // 0 when there is no lock file, or it is not yet written.
            try
            {
                int pid;
                return int.TryParse(File.ReadAllText(_lockPath), out pid) ? pid : 0;
            }
            catch (IOException)
            {
                return 0;
            }
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int kill(int pid, int sig);
    }
}
