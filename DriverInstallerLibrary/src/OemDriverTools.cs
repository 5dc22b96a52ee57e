/*
 * Finds OEM driver INF files that Windows keeps in its inf folder and tells them apart by content
 * and MD5 hash. Every search goes through the validator overload of FindDrivers. It lists
 * <windows>\inf\oem*.inf, reads each file as text and keeps the paths the validator accepts. The
 * deviceID overloads, FindOldDrivers and FindCurrentDriver only supply validators, comparing
 * ComputeHashString results with md5 ignoring case.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

//http://stackoverflow.com/questions/3146234/how-to-install-a-printer-driver
namespace DriverInstallerLibrary
{
    public static class OemDriverTools
    {
        /// <summary>
        /// Returns 0 on failure, which callers treat as no Windows folder.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern uint GetWindowsDirectory(StringBuilder lpBuffer, [In] uint uSize);

        /// <summary>
        /// Returns the 16-byte MD5 of the file's contents, or null when any exception occurs while
        /// opening or reading it.
        /// </summary>
        public static byte[] ComputeHash(string filename)
        {
            try
            {
                using (var md5 = MD5.Create())
                {
                    using (var stream = File.OpenRead(filename))
                        return md5.ComputeHash(stream);
                }
            }
            catch
            {
                return null;
            }
        }

        public static string ComputeHashString(string filename)
        {
            try
            {
                var hash = ComputeHash(filename);
                if (hash == null)
                    return null;
                // Each byte becomes two uppercase hex digits, so a 16-byte MD5 gives 32
                // characters; byte 0x0A appends "0A".
                string res = "";
                for (int i = 0; i < hash.Length; i++)
                    res += hash[i].ToString("X2");
                return res;
            }
            catch
            {
                return null;
            }
        }

        public static List<string> FindDrivers(string deviceID)
        {
            if (String.IsNullOrEmpty(deviceID)) return new List<string>();
            // Accepts any INF whose text contains deviceID anywhere, ignoring case; the path
            // argument is not used.
            return FindDrivers((p, c) => (!String.IsNullOrEmpty(c) && c.IndexOf(deviceID, StringComparison.InvariantCultureIgnoreCase) >= 0));
        }

        public static List<string> FindOldDrivers(string deviceID, string md5)
        {
            if (String.IsNullOrEmpty(deviceID) || String.IsNullOrEmpty(md5)) return new List<string>();
            // When a hash can't be computed, ComputeHashString gives null and the exception from
            // Equals is caught per file in FindDrivers, so that file is left out.
            return FindDrivers((p, c) => (!String.IsNullOrEmpty(c) && c.IndexOf(deviceID, StringComparison.InvariantCultureIgnoreCase) >= 0 && !ComputeHashString(p).Equals(md5, StringComparison.OrdinalIgnoreCase)));
        }

        public static bool FindCurrentDriver(out string path, string deviceID, string md5)
        {
            path = null;
            if (String.IsNullOrEmpty(deviceID) || String.IsNullOrEmpty(md5)) return false;
            var drivers = FindDrivers((p, c) => (!String.IsNullOrEmpty(c) && c.IndexOf(deviceID, StringComparison.InvariantCultureIgnoreCase) >= 0 && ComputeHashString(p).Equals(md5, StringComparison.OrdinalIgnoreCase)));
            if (drivers.Count > 0)
            {
                // With several matches, the first in Directory.GetFiles order is returned.
                path = drivers[0];
                return true;
            }
            return false;
        }

        public static List<string> FindDrivers(Func<string, string, Boolean> validator)
        {
            if (validator == null) return new List<string>();
            try
            {
                List<string> files = new List<string>();
                StringBuilder path = new StringBuilder(256);
                // This failure returns null, while the other failure paths return an empty list.
                if (GetWindowsDirectory(path, (uint)path.Capacity) == 0) return null;
                var oemFiles = Directory.GetFiles(Path.Combine(path.ToString(), "inf"), "oem*.inf");
                for (int i = 0; i < oemFiles.Length; i++)
                {
                    // An unreadable file or a throwing validator skips only that file.
                    try
                    {
                        var nextFile = oemFiles[i];
                        if (!File.Exists(nextFile)) continue;
                        var content = File.ReadAllText(nextFile);
                        if (validator(nextFile, content))
                            files.Add(nextFile);
                    }
                    catch
                    {
                    }
                }
                return files;
            }
            catch
            {
                return new List<string>();
            }
        }

        public static string WindowsFolder
        {
            get
            {
                // A zero return means failure and yields null.
                StringBuilder path = new StringBuilder(256);
                if (GetWindowsDirectory(path, (uint)path.Capacity) == 0) return null;
                return path.ToString();
            }
        }
    }
}
