/*
 * Lists physical disks through WMI and picks the one that belongs to a device identified by serial
 * number. GetDiskDrives queries Win32_DiskDrive and, when asked, attaches each disk's partitions,
 * which in turn hold logical drives. GetAssociatedDrive then searches that list. A candidate must
 * have exactly one partition holding exactly one logical drive with a device ID. It is matched
 * first by its reported serial number, and only if no disk matches that way, by text inside its
 * PNP device ID.
 */
using DeviceUpdaterLibrary.Interfaces;
using System.Collections.Generic;
using System.Globalization;
using System.Management;
using System.Threading.Tasks;

namespace DeviceUpdaterLibrary.Models.WMI
{
    public class DiskDrive
    {
        public static List<DiskDrive> GetDiskDrives(bool getPartitions = true)
        {
            var diskDriveList = new List<DiskDrive>();
            try
            {
                ManagementObjectSearcher diskDriveSearcher = new ManagementObjectSearcher(new WqlObjectQuery("SELECT Caption, DeviceID, Model, PNPDeviceID, SerialNumber FROM Win32_DiskDrive"));
                foreach (ManagementObject diskDrive in diskDriveSearcher.Get())
                {
                    var caption = diskDrive["Caption"]?.ToString();
                    var deviceId = diskDrive["DeviceID"]?.ToString();
                    var model = diskDrive["Model"]?.ToString();
                    var pnpDeviceId = diskDrive["PNPDeviceID"]?.ToString();
                    var serialNumber = diskDrive["SerialNumber"]?.ToString();
                    // Backslashes are doubled because WQL string literals treat a backslash as an
                    // escape, and disk device IDs such as \\.\PHYSICALDRIVE1 contain them.
                    List<DiskPartition> partitionList = (getPartitions && deviceId != null) ? DiskPartition.GetDiskPartitions(deviceId.Replace("\\", "\\\\")) : new List<DiskPartition>();
                    diskDriveList.Add(new DiskDrive
                    {
                        Caption = caption,
                        DeviceID = deviceId,
                        Model = model,
                        PNPDeviceID = pnpDeviceId,
                        SerialNumber = serialNumber,
                        Partitions = partitionList,
                    });
                }
            }
            catch
            {
                // Any WMI failure discards the drives read so far and returns an empty list rather
                // than throwing.
                diskDriveList = new List<DiskDrive>();
            }

            return diskDriveList;
        }

        public static async Task<List<DiskDrive>> GetDiskDrivesAsync(bool getPartitions = true)
        {
            // Runs the blocking WMI query on the thread pool, so callers can await it.
            return await Task.Run(() => GetDiskDrives(getPartitions));
        }

        /// <summary>
        /// Check that the serial number and the associated logical device are matching.
        /// </summary>
        /// <param name="drive">The DiskDrive to check</param>
        /// <param name="serialNumber">Serial number to check with</param>
        /// <returns>True if the drive matches, false otherwise</returns>
        public static bool IsAssociatedDrive(DiskDrive drive, string serialNumber)
        {
            return !string.IsNullOrEmpty(drive.SerialNumber) && drive.SerialNumber == serialNumber
                                                             && drive.Partitions.Count == 1
                                                             && drive.Partitions[0].LogicalDrives.Count == 1
                                                             && !string.IsNullOrEmpty(drive.Partitions[0].LogicalDrives[0].DeviceID);
        }

        public static bool IsAssociatedDriveUsingPNPDeviceID(DiskDrive drive, string serialNumber)
        {
            try
            {
                // Requires the vendor ID, the product ID and the serial number each to appear
                // somewhere in the PNP device ID, ignoring case. A null serial number makes
                // IndexOf throw, and the catch turns that into false; an empty serial number is
                // found at index 0 and so passes.
                return drive.Partitions.Count == 1
                    && drive.Partitions[0].LogicalDrives.Count == 1
                    && !string.IsNullOrEmpty(drive.Partitions[0].LogicalDrives[0].DeviceID)
                    && !string.IsNullOrEmpty(drive.PNPDeviceID)
                    && CultureInfo.InvariantCulture.CompareInfo.IndexOf(drive.PNPDeviceID, Defines.PNPDEVICE_VENDOR_ID, CompareOptions.IgnoreCase) >= 0
                    && CultureInfo.InvariantCulture.CompareInfo.IndexOf(drive.PNPDeviceID, Defines.PNPDEVICE_PROD_ID, CompareOptions.IgnoreCase) >= 0
                    && !(CultureInfo.InvariantCulture.CompareInfo.IndexOf(drive.PNPDeviceID, serialNumber, CompareOptions.IgnoreCase) < 0);

            }
            catch { return false; }
        }

        /// <summary>
        /// The serial-number pass covers the whole list before the PNP pass starts, so an exact
        /// serial match on a later disk wins over a PNP match on an earlier one. Within a pass, the
        /// first match in list order is returned.
        /// </summary>
        public static bool GetAssociatedDrive(List<DiskDrive> driveList, string serialNumber, out DiskDrive drive)
        {
            foreach (var candidate in driveList)
            {
                if (IsAssociatedDrive(candidate, serialNumber))
                {
                    drive = candidate;
                    return true;
                }
            }
            foreach (var candidate in driveList)
            {
                if (IsAssociatedDriveUsingPNPDeviceID(candidate, serialNumber))
                {
                    drive = candidate;
                    return true;
                }
            }
            drive = null;
            return false;
        }

        public string Caption { get; private set; }
        public string DeviceID { get; private set; }
        public string Model { get; private set; }
        public string PNPDeviceID { get; private set; }
        public string SerialNumber { get; private set; }
        public List<DiskPartition> Partitions { get; private set; }

    }
}
