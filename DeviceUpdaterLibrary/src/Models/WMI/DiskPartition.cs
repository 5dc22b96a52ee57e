/*
 * Lists the partitions that WMI links to one disk drive, and fetches each partition's logical
 * drives through LogicalDrive. The result is the partition level of the drive tree that DiskDrive
 * builds.
 */
using System.Collections.Generic;
using System.Management;
using System.Threading.Tasks;

namespace DeviceUpdaterLibrary.Models.WMI
{
    public class DiskPartition
    {
        /// <summary>
        /// Takes the WQL-escaped disk ID; any query failure returns an empty list.
        /// </summary>
        public static List<DiskPartition> GetDiskPartitions(string diskDriveId)
        {
            var diskPartitionList = new List<DiskPartition>();
            try
            {
                // ASSOCIATORS OF follows the Win32_DiskDriveToDiskPartition link from the drive's
                // object path and returns the linked partition objects. It does not filter a class
                // by a WHERE test on its properties.
                string scope = @"ASSOCIATORS OF {Win32_DiskDrive.DeviceID=""" + diskDriveId + @"""} WHERE AssocClass = Win32_DiskDriveToDiskPartition";
                ManagementObjectSearcher partitionQuery = new ManagementObjectSearcher(scope);
                foreach (ManagementObject partition in partitionQuery.Get())
                {
                    string deviceId = partition["DeviceID"]?.ToString();
                    // A partition without a DeviceID gets no logical drives, since the association
                    // query needs the ID.
                    List<LogicalDrive> driveList = deviceId != null ? LogicalDrive.GetLogicalDriveFromPartition(deviceId) : new List<LogicalDrive>();
                    diskPartitionList.Add(new DiskPartition
                    {
                        DeviceID = deviceId,
                        LogicalDrives = driveList,
                    });
                }
            }
            catch
            {
                // A failure part-way drops any partitions already collected, so the caller gets
                // either the full list or an empty one.
                diskPartitionList = new List<DiskPartition>();
            }
            return diskPartitionList;
        }

        /// <summary>
        /// Runs the blocking WMI query on the thread pool and returns the same list as the
        /// synchronous call.
        /// </summary>
        public static async Task<List<DiskPartition>> GetDiskPartitionsAsync(string diskDriveId)
        {
            return await Task.Run(() => GetDiskPartitions(diskDriveId));
        }

        public string DeviceID { get; private set; }
        /// <summary>
        /// Never null: a partition without a DeviceID holds an empty list.
        /// </summary>
        public List<LogicalDrive> LogicalDrives { get; private set; }
    }
}
