/*
 * Looks up the logical drives mounted on one disk partition through a WMI ASSOCIATORS OF query,
 * keeping only each drive's device ID.
 */
using System.Collections.Generic;
using System.Management;
using System.Threading.Tasks;

namespace DeviceUpdaterLibrary.Models.WMI
{
    public class LogicalDrive
    {
        public static List<LogicalDrive> GetLogicalDriveFromPartition(string deviceID)
        {
            var disks = new List<LogicalDrive>();
            try
            { 
                // deviceID is placed inside the double quotes unchanged, so any backslashes in it
                // must already be doubled for WQL.
                string scope = @"ASSOCIATORS OF {Win32_DiskPartition.DeviceID=""" + deviceID + @"""} WHERE AssocClass = Win32_LogicalDiskToPartition";
                ManagementObjectSearcher diskQuery = new ManagementObjectSearcher(scope);
                foreach (ManagementObject logicalDisk in diskQuery.Get())
                {
                    disks.Add(new LogicalDrive
                    {
                        DeviceID = logicalDisk["DeviceID"]?.ToString(),
                    });
                }
            }
            catch
            {
                // Any failure, including a malformed query, yields an empty list instead of an
                // exception.
                disks = new List<LogicalDrive>();
            }
            return disks;
        }

        public static async Task<List<LogicalDrive>> GetLogicalDriveFromPartitionAsync(string deviceID)
        {
            return await Task.Run(() => GetLogicalDriveFromPartition(deviceID));
        }

        public string DeviceID { get; private set; }
    }
}
