/*
 * Declares an asynchronous RFID reader firmware updater that exposes whether it is busy, its
 * current stage and its progress.
 */
using DeviceUpdaterLibrary.Models;
using System.Threading.Tasks;

namespace DeviceUpdaterLibrary.Interfaces
{
    public interface IRfidReaderUpdaterService
    {
        bool IsUpdating { get; }
        RfidReaderUpdaterState UpdaterState { get; }
        bool HasUpdateProgress { get; }
        double UpdateProgress { get; }
        Task<UpdateFirmwareResult> UpdateFirmwareAsync(FirmwareInformation firmwareInformation, string firmwareFilePath, bool trySetRegister);
    }

    /// <summary>
    /// Stages reported through UpdaterState; Idle is the first member and so the default value.
    /// </summary>
    public enum RfidReaderUpdaterState
    {
        Idle,
        RetrievingDeviceInformation,
        ExtractingFiles,
        Updating
    }
}
