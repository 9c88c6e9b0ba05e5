/*
 * A command-line helper runs one chore chosen by its first argument and then exits without opening
 * a window. "subsysid" scans PCI device keys in the local machine hive for a subsystem ID and
 * writes it, with a coarse OS label, to an INI file beside the executable. "uninstall" removes an
 * empty vendor key from the default user's software hive and prunes the product's folders from
 * machine-wide and per-profile locations. "processkill" kills every process with a given name.
 * Each step swallows its own exceptions, so a failing step is skipped silently, and the helper
 * methods serve only the first two chores.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace MFInstallUtility
{
    static class Program
    {
        /// <summary>
        /// Writes key=value under a [section] of an INI file and creates the file if it is missing.
        /// Every call site ignores the returned success flag.
        /// </summary>
        [DllImport("kernel32")]
        private static extern bool WritePrivateProfileString(string lpAppName, string lpKeyName,
    string lpString, string lpFileName);

        /// <summary>
        /// 해당 애플리케이션의 주 진입점입니다.
        /// </summary>
        [STAThread]
        static void Main(string[] arg)
        {
         
            string[] HWKeys;
           
                // With no arguments, or with a verb that no case matches, Main does nothing.
                if (arg.Length > 0)
                {
                    // The verb match is case-insensitive, so "SubSysID" and "SUBSYSID" both reach
                    // the first case.
                    switch (arg[0].ToLowerInvariant())
                    {
                        case "subsysid":
                            //1854 VENDOR 번호 확인
                            //1854 Vendor를 가진 SubSysID값을 찾는다.
                            //  CAMERA ID  => SUBSYS_1854178E
                            try
                            {
                                // getHWKeyList returns null when the PCI key can't be read; the
                                // loop then throws and the catch leaves SubSysID unwritten.
                                HWKeys = getHWKeyList();

                                // Only the first matching key is written, because of the break
                                // below. Which key that is depends on the order in which the
                                // registry enumerates subkey names.
                                foreach (string item in HWKeys.Select(key => key.ToUpperInvariant()))
                                {
                                    // PCI enum keys, upper-cased as Windows names them, look like
                                    // VEN_xxxx&DEV_xxxx&SUBSYS_ssssvvvv&REV_xx, so "SUBSYS_"
                                    // starts at index 18, the 8-digit subsystem ID at 25, and its
                                    // vendor half at 29. A key shorter than 33 characters makes
                                    // Substring throw, which ends the whole search through the
                                    // catch below.
                                    if (item.Contains("1854") && item.Substring(18, 7) == "SUBSYS_" && item.Substring(29, 4) == "1854")
                                    {
                                        // Example: for the key
                                        // "VEN_ABCD&DEV_0001&SUBSYS_ABCD1854&REV_00", the four
                                        // characters at index 29 are "1854" and Substring(25, 8)
                                        // yields "ABCD1854", which is stored as SubSysID. The file
                                        // sits in the executable's folder, and a failed write goes
                                        // unnoticed.
                                        WritePrivateProfileString("SYSTEM INFO", "SubSysID", item.Substring(25, 8), Application.StartupPath + @"\MFSubSysID.ini");
                                        break;
                                    }
                                }
                            }
                            catch (Exception)
                            { }


                            //OS 확인
                            try
                            {
                                // Major 6 with minor 1 or above takes this branch, so versions
                                // 6.1, 6.2 and 6.3 all write the same label. Every other version,
                                // including 5.x and 10.x, writes "ETC".
                                if (Environment.OSVersion.Version.Major == 6 && Environment.OSVersion.Version.Minor >= 1) //WIN 7
                                {
                                    WritePrivateProfileString("SYSTEM INFO", "OS", "Windows 7", Application.StartupPath + @"\MFSubSysID.ini");
                                }
                                else
                                {
                                    WritePrivateProfileString("SYSTEM INFO", "OS", "ETC", Application.StartupPath + @"\MFSubSysID.ini");
                                }
                            }
                            catch (Exception)
                            { }
                            break;
                        case "uninstall":

                            try
                            {
                                RegistryKey reg;
                                reg = Registry.Users;
                                // The parent is opened writable because DeleteSubKey below needs
                                // it. If this path is missing, reg is null, the next call throws,
                                // and the catch skips the key cleanup.
                                reg = reg.OpenSubKey(".DEFAULT\\Software", true);
                                // The child is opened read-only just to count its contents. It is
                                // deleted only when it holds no subkeys and no values, so data
                                // left there by other software survives.
                                RegistryKey lg = reg.OpenSubKey("LGE", false);
                                if (lg != null && lg.SubKeyCount == 0 && lg.ValueCount == 0)
                                {
                                    reg.DeleteSubKey("LGE");
                                }
                            }
                            catch (Exception)
                            { }

                            try
                            {
                                // Candidate parent folders are gathered first. Per-profile local
                                // data folders are appended from the ProfileList scan.
                                List<string> dirs = new List<string>();
                                List<string> userList = new List<string>();
                                dirs.Add(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @"\SELSALIO Software");
                                dirs.Add(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\SELSALIO Software");
                                dirs.Add(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\SELSALIO Software");
                                dirs.Add(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Microsoft\Windows\Start Menu\Programs\SELSALIO Software");
                                userList = GetAllUser();
                                foreach (string item in userList)
                                {
                                    // The current user's local data folder usually appears twice,
                                    // once from the special folder and once from the profile list.
                                    // On the second visit it is already gone and the Exists check
                                    // skips it.
                                    dirs.Add(item + @"\AppData\Local\SELSALIO Software");
                                }

                                foreach (string dir in dirs)
                                {
                                    if (Directory.Exists(dir))
                                    {
                                        // Each folder gets its own try, so an error in one folder
                                        // does not stop cleanup of the rest.
                                        try
                                        {
                                            if (Directory.Exists(dir + @"\SELSALIO Media FUNtasia"))
                                            {
                                                subDirDelete(dir + @"\SELSALIO Media FUNtasia");
                                            }
                                            // The parent folder is removed only when it is empty
                                            // after the product subfolder is gone. Anything else
                                            // stored under the same parent keeps it alive.
                                            if (Directory.Exists(dir) && Directory.GetFiles(dir).Length == 0 && Directory.GetDirectories(dir).Length == 0)
                                            {
                                                Directory.Delete(dir);
                                            }
                                        }
                                        catch (Exception)
                                        { }
                                    }
                                }
                            }
                            catch (Exception)
                            { }
                           
                            break;
                        case "processkill":
                            try
                            {
                                // arg[1] is the process name as GetProcessesByName expects it,
                                // without the ".exe" extension. With only the verb given, nothing
                                // is killed.
                                if (arg.Length >= 2)
                                {
                                    Process[] proc = Process.GetProcessesByName(arg[1]);
                                    if (proc.Length > 0)
                                    {
                                        // One try wraps the whole loop, so if Kill throws for one
                                        // process, the remaining processes in the array are left
                                        // running.
                                        for (int i = 0; i < proc.Length; i++)
                                        {
                                            proc[i].Kill();
                                        }
                                    }
                                }
                            }
                            catch (Exception)
                            { }
                            break;
                    }
                }

        }
        /// <summary>
        /// Returns the subkey names under Enum\PCI, one per device ID. It returns null, not an
        /// empty array, when the key is absent or reading it throws.
        /// </summary>
        static string[] getHWKeyList()
        {
            RegistryKey reg;
            string[] HWkeys = null;
            try
            {
                reg = Registry.LocalMachine;
                reg = reg.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\PCI");

                if (reg != null)
                {
                    HWkeys = reg.GetSubKeyNames();
                }
            }
            catch (Exception)
            { }
            return HWkeys;
        }

        /// <summary>
        /// Deletes depth-first: subfolders first, then files, then sPath itself only if nothing is
        /// left in it. A file that cannot be deleted keeps its folder and every ancestor in place.
        /// The GetDirectories and GetFiles calls are unguarded, so their exceptions propagate to
        /// the caller's per-folder catch.
        /// </summary>
        static void subDirDelete(string sPath)
        {
            string[] subDirs = System.IO.Directory.GetDirectories(sPath);
            foreach (string subDir in subDirs)
            {
                subDirDelete(subDir);

            }

            string[] sFiles = System.IO.Directory.GetFiles(sPath);
            foreach (string sFile in sFiles)
            {
                try
                {
                    // Resetting the attributes clears ReadOnly, which would otherwise make
                    // File.Delete throw.
                    System.IO.File.SetAttributes(sFile, FileAttributes.Normal);
                    System.IO.File.Delete(sFile);
                }
                catch (Exception)
                { }
            }
            if (System.IO.Directory.GetDirectories(sPath).Length == 0 && System.IO.Directory.GetFiles(sPath).Length == 0)
            {
                try
                {
                    System.IO.Directory.Delete(sPath);
                }
                catch (Exception)
                { }
            }
        }

        /// <summary>
        /// Collects profile folder paths from ProfileList entries whose SID contains "S-1-5-21-".
        /// That prefix marks ordinary user accounts, so built-in service profiles such as S-1-5-18
        /// are left out.
        /// </summary>
        static List<string> GetAllUser()
        {
            List<string> result = new List<string>(); // S-1-5-21- 들어가는List
            RegistryKey reg = Registry.LocalMachine;
            try
            {
                RegistryKey regobj = reg.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList");

                if (regobj != null)
                {
                    string[] allname = regobj.GetSubKeyNames();
                    RegistryKey regobj2;

                    foreach (string item in allname)
                    {
                        if (item.ToUpperInvariant().Contains("S-1-5-21-"))
                        {
                            regobj2 = regobj.OpenSubKey(item);
                            if (regobj2 != null)
                            {
                                // A profile without a ProfileImagePath value makes ToString throw
                                // on null. The outer catch then ends the scan, and only the paths
                                // found before it are returned.
                                result.Add(regobj2.GetValue("ProfileImagePath").ToString());
                            }

                        }
                    }
                }
            }
            catch (Exception)
            { }
            return result;
        }
    }
}
