/*
 * Steps of an RFID reader firmware update, from choosing firmware through downloading and updating
 * to success or failure.
 */
using DeviceUpdater.Models;

namespace DeviceUpdater.ViewModels
{
    public enum RfidReaderUpdateState
    {
        SelectFirmware,
        UpdateJobStartup,
        DownloaderRunning,
        DownloaderFailed,
        UpdaterRunning,
        UpdaterSuccessful,
        UpdaterFailed,
        /// <summary>
        /// Unlike UpdaterFailed, this failure state allows the update to be restarted.
        /// </summary>
        UpdaterFailedCanRestart
    }
}
