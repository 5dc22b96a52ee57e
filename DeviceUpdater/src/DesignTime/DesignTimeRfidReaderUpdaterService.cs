/*
 * Stands in for the RFID reader updater with no device behind it. Its state properties are plain
 * settable values that raise no change notification, and the firmware update call does no work.
 */
using DeviceUpdaterLibrary.Interfaces;
using DeviceUpdaterLibrary.Models;
using System.Threading.Tasks;

namespace DeviceUpdater.DesignTime
{
    public class DesignTimeRfidReaderUpdaterService : IRfidReaderUpdaterService
    {
        #region IRfidReaderUpdaterService

        public bool IsUpdating
        {
            get;
            set;
        }

        public RfidReaderUpdaterState UpdaterState
        {
            get;
            set;
        }

        public bool HasUpdateProgress
        {
            get;
            set;
        }

        public double UpdateProgress
        {
            get;
            set;
        }

        public Task<UpdateFirmwareResult> UpdateFirmwareAsync(FirmwareInformation firmwareInformation, string firmwareFilePath, bool trySetRegister)
        {
            // Completes at once, without reading any argument, and returns the default of
            // UpdateFirmwareResult (null if that is a reference type), so callers must cope with
            // an empty result.
            return Task.FromResult(default(UpdateFirmwareResult));
        }

        #endregion
    }
}
