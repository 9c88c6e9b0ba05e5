/*
 * Integration tests that launch the built MFInstallUtility.exe under Mono in its subsysid,
 * uninstall and processkill modes and check what it leaves behind. Each test first seeds the
 * shared Mono registry folder, or the folders under the run directory, or starts throwaway
 * processes. It then calls Run, which waits for the exe and requires exit code 0, and finally
 * inspects registry keys, files or process state. The static constructor must finish before any
 * registry access, because it picks the registry folder both sides use.
 */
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
        const string PciPath = @"SYSTEM\CurrentControlSet\Enum\PCI";
        const string ProfileListPath = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList";
        const string LgePath = @".DEFAULT\Software\LGE";
        const string Product = "SELSALIO Media FUNtasia";
        /// <summary>
        /// The exe, the INI it writes and the stubs path are all resolved from this test output
        /// folder, which is also the exe's working directory.
        /// </summary>
        static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        static readonly string Root = Path.Combine(Bin, "run");
        static readonly string Ini = Path.Combine(Bin, "MFSubSysID.ini");

        static ProgramTests()
        {
            // Wipes leftovers from an earlier test run so that every run starts with an empty
            // registry and no installed folders.
            if (Directory.Exists(Root))
                Directory.Delete(Root, true);
            Directory.CreateDirectory(Root);
            // Set before this process first touches the registry, so that it and the exe share
            // this folder as HKLM and HKEY_USERS.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
        }

        static void Run(string args)
        {
            // The exe is named relative to WorkingDirectory, so it must sit in Bin next to the
            // test assembly.
            var start = new ProcessStartInfo("mono", "MFInstallUtility.exe " + args) { UseShellExecute = false, WorkingDirectory = Bin };
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            // Four levels up from Bin, so the layout of the build output must keep that depth.
            start.EnvironmentVariables["LD_LIBRARY_PATH"] = Path.GetFullPath(Path.Combine(Bin, "../../../../stubs"));
            // Points the exe's per-user data folder into Root, where the uninstall test seeds a
            // third install under xdg.
            start.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(Root, "xdg");
            using (Process exe = Process.Start(start))
            {
                exe.WaitForExit();
                // A nonzero exit fails the calling test before any of its own asserts run.
                Assert.Equal(0, exe.ExitCode);
            }
        }

        static string ExpectedOs()
        {
            Version version = Environment.OSVersion.Version;
            // Major 6 with Minor 1 or higher, such as 6.1 or 6.3, gives "Windows 7"; 6.0 or 10.0
            // gives "ETC".
            return version.Major == 6 && version.Minor >= 1 ? "Windows 7" : "ETC";
        }

        [Fact]
        public void SubSysIdWritesTheFirstSubsystemOfVendor1854AndTheOs()
        {
            using (RegistryKey pci = Registry.LocalMachine.CreateSubKey(PciPath))
            {
                pci.CreateSubKey("VEN_8086&DEV_1234&SUBSYS_00011028&REV_01").Close();
                pci.CreateSubKey("VEN_1854&DEV_0001&SUBSYS_00018086&REV_01").Close();
                // Only this key's SUBSYS value ends in 1854, and it is the expected result; the
                // key above has VEN_1854 but SUBSYS_00018086, so the device vendor field alone
                // must not match.
                pci.CreateSubKey("VEN_8086&DEV_0002&SUBSYS_178E1854&REV_02").Close();
            }
            // Deleting first ensures the lines read back come from this run; File.Delete does not
            // throw when the file is absent.
            File.Delete(Ini);
            Run("subsysid");
            Assert.Equal(new[] { "[SYSTEM INFO]", "SubSysID=178E1854", "OS=" + ExpectedOs() }, File.ReadAllLines(Ini));
        }

        [Fact]
        public void SubSysIdWithoutPciKeysStillWritesTheOs()
        {
            // Removes PCI keys another test may have left in the shared registry; false means a
            // missing key is not an error.
            Registry.LocalMachine.DeleteSubKeyTree(PciPath, false);
            File.Delete(Ini);
            Run("subsysid");
            Assert.Equal(new[] { "[SYSTEM INFO]", "OS=" + ExpectedOs() }, File.ReadAllLines(Ini));
        }

        // Fills PARENT\SELSALIO Software\SELSALIO Media FUNtasia with a nested folder and a
        // read-only file, and returns the SELSALIO Software folder.
        static string Install(string parent)
        {
            string software = Path.Combine(parent, "SELSALIO Software");
            string product = Path.Combine(software, Product);
            Directory.CreateDirectory(Path.Combine(product, "data"));
            File.WriteAllText(Path.Combine(product, "data", "file"), "");
            File.WriteAllText(Path.Combine(product, "read-only"), "");
            File.SetAttributes(Path.Combine(product, "read-only"), FileAttributes.ReadOnly);
            return software;
        }

        static void AddProfile(RegistryKey profiles, string sid, string folder)
        {
            using (RegistryKey profile = profiles.CreateSubKey(sid))
                profile.SetValue("ProfileImagePath", folder);
        }

        [Fact]
        public void UninstallRemovesTheEmptyLgeKeyAndTheProductFolders()
        {
            Registry.Users.CreateSubKey(LgePath).Close();
            // Three profiles: a user with an install plus an unrelated sibling folder, the
            // S-1-5-18 system profile, and a profile whose product folder is already gone.
            string user = Path.Combine(Root, "user"), system = Path.Combine(Root, "system"), emptied = Path.Combine(Root, "emptied");
            using (RegistryKey profiles = Registry.LocalMachine.CreateSubKey(ProfileListPath))
            {
                AddProfile(profiles, "S-1-5-21-1004336348-1177238915-682003330-1001", user);
                AddProfile(profiles, "S-1-5-21-1004336348-1177238915-682003330-1002", emptied);
                AddProfile(profiles, "S-1-5-18", system);
            }
            string userSoftware = Install(Path.Combine(user, "AppData", "Local"));
            Directory.CreateDirectory(Path.Combine(userSoftware, "Other"));
            string systemSoftware = Install(Path.Combine(system, "AppData", "Local"));
            string xdgSoftware = Install(Path.Combine(Root, "xdg"));
            // The product folder is already gone here; its empty parent still goes.
            string emptiedSoftware = Path.Combine(emptied, "AppData", "Local", "SELSALIO Software");
            Directory.CreateDirectory(emptiedSoftware);

            Run("uninstall");

            using (RegistryKey lge = Registry.Users.OpenSubKey(LgePath))
                Assert.Null(lge);
            Assert.False(Directory.Exists(Path.Combine(userSoftware, Product)));
            Assert.True(Directory.Exists(Path.Combine(userSoftware, "Other")));
            // The whole SELSALIO Software folder under xdg is expected gone, unlike the user's
            // copy, which keeps its Other sibling.
            Assert.False(Directory.Exists(xdgSoftware));
            Assert.False(Directory.Exists(emptiedSoftware));
            // The install under the S-1-5-18 profile is expected to survive untouched.
            Assert.True(File.Exists(Path.Combine(systemSoftware, Product, "data", "file")));
        }

        [Fact]
        public void UninstallKeepsAnLgeKeyThatHoldsAValue()
        {
            using (RegistryKey lge = Registry.Users.CreateSubKey(LgePath))
                lge.SetValue("Kept", "yes");
            Run("uninstall");
            using (RegistryKey lge = Registry.Users.OpenSubKey(LgePath))
                Assert.Equal("yes", lge?.GetValue("Kept"));
            // Cleans up so that a later uninstall test starts without a key that holds a value.
            Registry.Users.DeleteSubKeyTree(LgePath);
        }

        // A copy of sleep under a name no other process has (15 characters, the most a Linux
        // process name keeps).
        static Process StartSleeper(string name)
        {
            string path = Path.Combine(Root, name);
            // Both sleepers in one test share a name, so the second call reuses the copy made by
            // the first.
            if (!File.Exists(path))
                File.Copy("/bin/sleep", path);
            return Process.Start(path, "60");
        }

        [Fact]
        public void ProcessKillKillsEveryProcessOfThatName()
        {
            // "mfk" plus 12 hex digits makes exactly 15 characters.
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
                // Checked right after the exe exits; the sleeper is then killed by hand so it does
                // not linger for 60 seconds.
                Assert.False(sleeper.HasExited);
                sleeper.Kill();
            }
        }
    }
}
