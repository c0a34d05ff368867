/*
 * Checks the program as a service under mono-service, with a shell script named Fenlenor.exe
 * beside it. One test starts the host directly and expects it to stay up without running
 * Fenlenor.exe or writing the ini file, then to end on SIGTERM. The other drives it through the
 * -start, -restart and -stop commands. Both tests poll pids from lock files and judge liveness
 * through /proc, so they need Linux.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

// The service and the IniFile tests share one ini path.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ElraNex.Tests
{
    public class ServiceTests
    {
        public static readonly string IniPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "ExampleVendor", "Fenlenor", "ElraNex.ini");

        [Fact]
        public void ServiceRefusesUnverifiedFenlenorAndStopsOnSigterm()
        {
            string dir = InstallBesideFakeFenlenor();
            string lockFile = Path.Combine(dir, "lock");
            // Clears any earlier ini file so the later check sees only what this run wrote.
            File.Delete(IniPath);

            Run("mono-service", $"-l:{lockFile} -d:{dir} {dir}/ElraNex.exe");
            // The lock file can exist before its pid is written, and ReadPid gives 0 until it
            // parses.
            WaitUntil(() => ReadPid(lockFile) > 0);
            int pid = ReadPid(lockFile);
            // Leaves the service time to launch Fenlenor.exe or write the ini file, if it ever
            // would.
            Thread.Sleep(2000);

            Assert.True(IsAlive(pid));
            Assert.False(File.Exists(Path.Combine(dir, "Fenlenor.exe.ran")));
            Assert.False(File.Exists(IniPath));

            Run("kill", pid.ToString());
            // The service must both end and remove its lock file within the WaitUntil limit.
            WaitUntil(() => !IsAlive(pid) && !File.Exists(lockFile));
        }

        [Fact]
        public void StartAndStopCommandsControlTheService()
        {
            string dir = InstallBesideFakeFenlenor();
            // The stand-in keeps its lock file in TMPDIR, here the install folder.
            string lockFile = Path.Combine(dir, "Fenlenor.lock");

            // TMPDIR set to the install folder makes the program's temp path, and so its lock
            // file, land there.
            Run("mono", $"{dir}/ElraNex.exe -start", dir);
            int pid = ReadPid(lockFile);
            Assert.True(IsAlive(pid));
            // Gives mono-service a moment to take SIGTERM.
            Thread.Sleep(1000);

            Run("mono", $"{dir}/ElraNex.exe -restart", dir);
            // The same pid shows that -restart must leave an already running service in place.
            Assert.Equal(pid, ReadPid(lockFile));
            Assert.True(IsAlive(pid));

            Run("mono", $"{dir}/ElraNex.exe -stop", dir);
            Assert.False(File.Exists(lockFile));
            Assert.False(IsAlive(pid));
        }

        private static string InstallBesideFakeFenlenor()
        {
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            // The test assembly's reference to FileUtils locates the built program, which is
            // copied under its expected name.
            File.Copy(typeof(FileUtils).Assembly.Location, Path.Combine(dir, "ElraNex.exe"));
            // Its hash is not the one ElraNex accepts; were it launched, it would leave a marker.
            File.WriteAllText(Path.Combine(dir, "Fenlenor.exe"), "#!/bin/sh\ntouch \"$0.ran\"\n");
            Run("chmod", $"+x {dir}/Fenlenor.exe");
            return dir;
        }

        private static void Run(string fileName, string arguments, string tempDir = null)
        {
            var startInfo = new ProcessStartInfo(fileName, arguments) { UseShellExecute = false };
            if (tempDir != null)
                startInfo.EnvironmentVariables["TMPDIR"] = tempDir;
            using (Process process = Process.Start(startInfo))
            {
                // A child that hangs fails the test after 60 s instead of blocking it.
                Assert.True(process.WaitForExit(60000));
                Assert.Equal(0, process.ExitCode);
            }
        }

        private static int ReadPid(string lockFile)
        {
            int pid;
            return File.Exists(lockFile) && int.TryParse(File.ReadAllText(lockFile), out pid) ? pid : 0;
        }

        private static bool IsAlive(int pid)
        {
            // A zombie has ended too: nothing here may reap it.
            try
            {
                // The stat line reads "pid (name) state …", so ") Z " marks a zombie; a missing
                // /proc entry throws and counts as dead.
                return !File.ReadAllText($"/proc/{pid}/stat").Contains(") Z ");
            }
            catch (IOException)
            {
                return false;
            }
        }

        private static void WaitUntil(Func<bool> condition)
        {
            // Polls every 100 ms and fails the test after 10 s.
            DateTime deadline = DateTime.UtcNow.AddSeconds(10);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < deadline, "timed out");
                Thread.Sleep(100);
            }
        }
    }
}
