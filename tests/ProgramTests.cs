using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace MFInstallUtility.Tests
{
    // Runs the built exe as the installer does, under Mono, against this run's own registry folder
    // and folders under the test output. The tests share both, so they stay in one class and run in
    // turn.
    public class ProgramTests
    {
        static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        static readonly string Root = Path.Combine(Bin, "run");

        static ProgramTests()
        {
            if (Directory.Exists(Root))
                Directory.Delete(Root, true);
            Directory.CreateDirectory(Root);
            // Set before this process first touches the registry, so that it and the exe share
            // this folder as HKLM and HKEY_USERS.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
        }

        static void Run(string args)
        {
            var start = new ProcessStartInfo("mono", "MFInstallUtility.exe " + args) { UseShellExecute = false, WorkingDirectory = Bin };
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            start.EnvironmentVariables["LD_LIBRARY_PATH"] = Path.GetFullPath(Path.Combine(Bin, "../../../../stubs"));
            start.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(Root, "xdg");
            using (Process exe = Process.Start(start))
            {
                exe.WaitForExit();
                Assert.Equal(0, exe.ExitCode);
            }
        }

        // A copy of sleep under a name no other process has (15 characters, the most a Linux
        // process name keeps).
        static Process StartSleeper(string name)
        {
            string path = Path.Combine(Root, name);
            if (!File.Exists(path))
                File.Copy("/bin/sleep", path);
            return Process.Start(path, "60");
        }

        [Fact]
        public void ProcessKillKillsEveryProcessOfThatName()
        {
            string name = "mfk" + Guid.NewGuid().ToString("N").Substring(0, 12);
            Process[] sleepers = { StartSleeper(name), StartSleeper(name) };
            Run("processkill " + name);
            foreach (Process sleeper in sleepers)
                Assert.True(sleeper.WaitForExit(10000));
        }

        [Fact]
        public void ProcessKillWithoutANameKillsNothing()
        {
            using (Process sleeper = StartSleeper("mfk" + Guid.NewGuid().ToString("N").Substring(0, 12)))
            {
                Run("processkill");
                Assert.False(sleeper.HasExited);
                sleeper.Kill();
            }
        }
    }
}
