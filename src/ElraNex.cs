/*
 * Runs as a Windows service that starts an executable from its own install folder, but only after
 * checking the file's SHA-256 hash, and gives it a free loopback TCP port through -p while
 * recording that port in an INI file. A background thread wakes every 30 seconds, or sooner when
 * pulsed. It restarts the child if the child has exited, and rewrites the INI file if the file has
 * disappeared. When the child exits, its Exited handler deletes the INI file and then either
 * pulses the monitor for a quick restart or, on exit code 1000, stops the whole service. _lock
 * guards _isStopping and is also the object the monitor thread waits on.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Threading;

namespace ElraNex
{
    public class ElraNex : ServiceBase
    {
        private const string FILE_NAME = "Fenlenor.exe";
        /// <summary>
        /// Lower-case hex SHA-256 of the executable; while the file's hash differs, StartProcess
        /// launches nothing and the monitor tries again on its next pass.
        /// </summary>
        private const string FILE_NAME_SHA256_CHECKSUM = "04b502cab0bf5fe56620b74079b873bf87ca26287bf8c771b70869716367316d";

        private const int MONITOR_CHECK_TIME = 30000; // 30 seconds
        /// <summary>
        /// Exit code from the child that makes ProcessExited stop the service instead of restarting
        /// the child.
        /// </summary>
        private const int FORCE_CLOSE_EXIT_CODE = 1000;

        private string _baseDirectory;
        private string _executablePath;
        private Process _process;
        private Thread _monitorThread;

        private readonly object _lock = new object();
        private bool _isStopping = false;
        private int _listeningPort = 0;

        public ElraNex()
        {
            InitializeComponent();
            _baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
            _executablePath = Path.Combine(_baseDirectory, FILE_NAME);
        }

        protected override void OnStart(string[] args)
        {
            lock (_lock)
            {
                _isStopping = false;
            }
            // The monitor's first pass starts right away, so if this first start fails it is
            // retried immediately.
            StartProcess();
            _monitorThread = new Thread(MonitorProcess) { IsBackground = true };
            _monitorThread.Start();
        }

        protected override void OnStop()
        {
            lock (_lock)
            {
                _isStopping = true;
                // Wakes the monitor from its wait so it sees _isStopping at once, letting the Join
                // below return without waiting up to 30 seconds.
                Monitor.PulseAll(_lock);
            }
            // Joining before StopProcess keeps the monitor from restarting the child after it has
            // been killed.
            _monitorThread?.Join();
            StopProcess();
        }

        private void StartProcess()
        {
            try
            {
                // ComputeSHA256Checksum throws if the file is missing; that and any other failure
                // here lands in the empty catch, and the monitor's next pass tries again.
                if (!FileUtils.VerifySHA256Checksum(_executablePath, FILE_NAME_SHA256_CHECKSUM))
                    return;

                // A fresh port is chosen on each start attempt, and it is written to the INI file
                // before the child launches.
                _listeningPort = NetworkUtils.GetFreeTcpPort();
                IniFile.WriteListeningPort(_listeningPort);

                // A running child is left alone; an exited one is disposed and replaced.
                if (_process == null || _process.HasExited)
                {
                    _process?.Dispose();
                    _process = new Process
                    {
                        StartInfo = new ProcessStartInfo
                        {
                            FileName = _executablePath,
                            WorkingDirectory = _baseDirectory,
                            UseShellExecute = false,
                            CreateNoWindow = true,
                            Arguments = $"-p {_listeningPort}"
                        },
                        EnableRaisingEvents = true
                    };
                    // Exited fires only because EnableRaisingEvents is set above.
                    _process.Exited += ProcessExited;
                    _process.Start();
                }
            }
            catch
            { }
        }

        private void StopProcess()
        {
            try
            {
                // Even if HasExited or Kill throws, finally still disposes the handle and clears
                // _process so a later start creates a new one.
                if (_process != null && !_process.HasExited)
                {
                    _process.Kill();
                    _process.WaitForExit();
                }
            }
            catch
            { }
            finally
            {
                _process?.Dispose();
                _process = null;
            }
        }

        private void MonitorProcess()
        {
            while (true)
            {
                lock (_lock)
                {
                    if (_isStopping)
                        break;
                }

                // A missing or exited child is restarted; a running one only has its INI file
                // restored.
                if (_process == null || _process.HasExited)
                    StartProcess();
                else
                    CheckIniFile();

                lock (_lock)
                {
                    // Waits up to MONITOR_CHECK_TIME, returning early when OnStop or ProcessExited
                    // pulses _lock.
                    Monitor.Wait(_lock, MONITOR_CHECK_TIME);
                }
            }
        }

        private void ProcessExited(object sender, EventArgs e)
        {
            lock (_lock)
            {
                // The file is deleted on every exit, stops included; the restart in StartProcess
                // writes it again.
                IniFile.Delete();

                // _isStopping is set during OnStop, so the kill in StopProcess leads to neither a
                // restart nor a second Stop.
                if (_isStopping || _process == null)
                    return;

                try
                {
                    // This exit code stops the whole service instead of triggering a restart. Stop runs
                    // OnStop, whose Join needs this lock released, so it runs on another thread.
                    if (_process.ExitCode == FORCE_CLOSE_EXIT_CODE)
                    {
                        ThreadPool.QueueUserWorkItem(state => Stop());
                        return;
                    }

                    // Wakes the monitor so the child restarts now rather than at the end of the
                    // current 30-second wait.
                    Monitor.PulseAll(_lock);
                }
                catch { }
            }
        }

        private void CheckIniFile()
        {
            // Puts the file back with the current port if it was removed while the child is
            // running.
            if (!IniFile.IsExists())
                IniFile.WriteListeningPort(_listeningPort);
        }

        #region Component Designer generated code

        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            ServiceName = "Service1";
        }

        #endregion
    }
}
