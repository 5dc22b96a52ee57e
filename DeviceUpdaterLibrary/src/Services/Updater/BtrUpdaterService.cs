using CoreResources.MVVM;
using DeviceInterfaces.Core.CommandInterfaces;
using DeviceInterfaces.RfidReader;
using DeviceInterfaces.RfidReader.Requests.AT;
using DeviceInterfaces.RfidReader.Update;
using DeviceUpdaterLibrary.Interfaces;
using DeviceUpdaterLibrary.Models;
using DeviceUpdaterLibrary.Models.WMI;
using System;
using System.IO;
using System.Threading.Tasks;

namespace DeviceUpdaterLibrary.Services.Updater
{
    /// <summary>
    /// This class is used to update the firmware of the Double Diamond reader (with a BTR bootloader).
    /// </summary>
    public class BtrUpdaterService : BindableBase, IRfidReaderUpdaterService
    {
        /// <summary>
        /// Guards against overlapping runs; it is set once the arguments are validated and cleared
        /// only in the finally block.
        /// </summary>
        private bool isUpdating;
        private RfidReaderUpdaterState updaterState;
        private readonly RfidReaderInterface rfidReaderInterface;
        private readonly int processTimeout = Defines.DEFAULT_PROCESS_TIMEOUT_MS;
        private readonly uint rebootTimeout = Defines.DEFAULT_REBOOT_TIMEOUT_MS;

        /// <summary>
        /// Initializes the device updater service.
        /// </summary>
        /// <param name="rfidReaderInterface">The RFID reader interface. Must not be null.</param>
        /// <param name="processTimeout">Max time in ms to wait for the updater to complete.</param>
        /// <param name="rebootTimeout">Time in ms to wait before triggering the reboot.</param>
        public BtrUpdaterService(RfidReaderInterface rfidReaderInterface, int processTimeout = Defines.DEFAULT_PROCESS_TIMEOUT_MS, uint rebootTimeout = Defines.DEFAULT_REBOOT_TIMEOUT_MS)
        {
            if (rfidReaderInterface == null)
                throw new ArgumentNullException(nameof(rfidReaderInterface));

            this.rfidReaderInterface = rfidReaderInterface;

            this.processTimeout = processTimeout;
            this.rebootTimeout = rebootTimeout;
        }

        /// <summary>
        /// Used to check if the updater is updating. Is true if it is busy updating the reader, false otherwise.
        /// </summary>
        public bool IsUpdating { get => isUpdating; set => SetProperty(ref isUpdating, value); }
        /// <summary>
        /// Used to check the updater's operating state and get additional information.
        /// </summary>
        public RfidReaderUpdaterState UpdaterState { get => updaterState; set => SetProperty(ref updaterState, value); }
        /// <summary>
        /// This property is always false for this service.
        /// </summary>
        public bool HasUpdateProgress => false;
        /// <summary>
        /// Update progress secenario is not supported for this service.
        /// </summary>
        public double UpdateProgress => 0;

        /// <summary>
        /// This function starts the bootloader updater procedure and updates the device firmware.
        /// </summary>
        /// <param name="firmwareInformation">The firmware information. This must match the device firmware version.</param>
        /// <param name="firmwareFilePath">The firmware download file.</param>
        /// <param name="trySetRegister">False by default. Not used in this class.</param>
        /// <returns>A UpdateFirmwareResult with the status of the updater.</returns>
        public async Task<UpdateFirmwareResult> UpdateFirmwareAsync(FirmwareInformation firmwareInformation, string firmwareFilePath, bool trySetRegister = false)
        {
            if (firmwareInformation == null)
                throw new ArgumentNullException(nameof(firmwareInformation));

            if (firmwareFilePath == null)
                throw new ArgumentNullException(nameof(firmwareFilePath));

            // A second call while an update runs returns UpdaterIsBusy rather than waiting. The
            // check and the assignment below are not atomic, so callers should start updates from
            // one thread.
            if (IsUpdating)
            {
                return new UpdateFirmwareResult(false, Defines.UpdaterError.UpdaterIsBusy);
            }

            IsUpdating = true;

            string extractFolderPath = null;
            try
            {
                UpdaterState = RfidReaderUpdaterState.RetrievingDeviceInformation;
                RequestResult getDeviceInformationRequestResult;
                // The short-circuit means the task is awaited only when the request was accepted;
                // a refused request and a failed result both end with MissingDeviceInformation.
                if (!rfidReaderInterface.HandleATRequestAsync(new GetDeviceInformationRequest(), out var deviceInformationResultTask) ||
                    !(getDeviceInformationRequestResult = await deviceInformationResultTask).Success)
                {
                    return new UpdateFirmwareResult(false, Defines.UpdaterError.MissingDeviceInformation, true, "Could not get required device information");
                }
                // Reading Result here does not block, because the task already completed in the
                // await above. The serial number is what links the reader to its USB disk drive.
                var serialNumber = deviceInformationResultTask.Result.SerialNumber;

                string driveLetter;
                try
                {
                    var diskDrives = await DiskDrive.GetDiskDrivesAsync(true);
                    if (!DiskDrive.GetAssociatedDrive(diskDrives, serialNumber, out var diskDrive))
                    {
                        return new UpdateFirmwareResult(false, Defines.UpdaterError.MissingDriveLetter, true, "Could not get associated drive letter");
                    }
                    // Takes the first logical drive of the first partition. An empty collection
                    // throws, and the catch below turns that into MissingDriveLetter.
                    driveLetter = diskDrive.Partitions[0].LogicalDrives[0].DeviceID;
                    if (string.IsNullOrEmpty(driveLetter))
                    {
                        return new UpdateFirmwareResult(false, Defines.UpdaterError.MissingDriveLetter, true, "Could not get associated drive letter");
                    }
                }
                catch
                {
                    return new UpdateFirmwareResult(false, Defines.UpdaterError.MissingDriveLetter, true, "Could not get associated drive letter");
                }

                UpdaterState = RfidReaderUpdaterState.ExtractingFiles;
                // From here on every failure result carries the drive letter, so callers can point
                // the user at the reader's drive.
                if (!IOService.GetTemporaryDirectory(out extractFolderPath, out string logMessage, Defines.CREATE_TEMP_FOLDER_RETRIES))
                {
                    return new UpdateFirmwareResult(false, Defines.UpdaterError.FolderNotCreated, true, logMessage, null, driveLetter);
                }
                var unzipFilesSuccess = await Task.Run(() => IOService.UnzipFiles(firmwareFilePath, extractFolderPath, out logMessage));
                if (!unzipFilesSuccess)
                {
                    // The folder path is added for diagnosis, but the folder is deleted in the
                    // finally block before the caller sees the message.
                    logMessage += $"Folder: {extractFolderPath}";
                    return new UpdateFirmwareResult(false, Defines.UpdaterError.UnzipFailed, true, logMessage, null, driveLetter);
                }

                UpdaterState = RfidReaderUpdaterState.Updating;

                string output = null;
                string errorOutput = null;
                var errorCode = IOService.ExecuteCommandErrorCodes.None;

                var updaterPath = Path.Combine(extractFolderPath, "update.bat");
                // The script runs with the drive letter as an argument and is bounded by
                // processTimeout, which is 30000 ms by default. It runs on a worker thread because
                // ExecuteCommand blocks.
                var processSuccess = await Task.Run(() => IOService.ExecuteCommand(updaterPath, out errorCode, processTimeout, out output, out errorOutput, driveLetter));

                if (!processSuccess)
                {
                    logMessage += $"Folder: {extractFolderPath}";
                    logMessage += string.IsNullOrWhiteSpace(output) ? "" : $", Output: {output}";
                    logMessage += string.IsNullOrWhiteSpace(errorOutput) ? "" : $", Error: {errorOutput}";
                    // A missing update.bat is reported as FileNotFound; every other script failure
                    // is reported as InternalDeviceUpdateRoutineFailed.
                    return new UpdateFirmwareResult(false, errorCode == IOService.ExecuteCommandErrorCodes.FileNotFound
                        ? Defines.UpdaterError.FileNotFound
                        : Defines.UpdaterError.InternalDeviceUpdateRoutineFailed, true, logMessage, null, driveLetter);
                }

                logMessage += string.IsNullOrWhiteSpace(output) ? "" : $"Output: {output}";
                // Adds ", " only if output was already appended, which gives for example "Output:
                // x, Error: y".
                logMessage += string.IsNullOrWhiteSpace(errorOutput) ? "" : $"{(string.IsNullOrWhiteSpace(logMessage) ? "" : ", ")}Error: {errorOutput}";

                // The reboot is requested only after the script succeeds, and rebootTimeout is the
                // delay before it is triggered. A reboot failure still counts as a failed update.
                if (!rfidReaderInterface.HandleATRequestAsync(new RebootRequest(rebootTimeout), out var rebootResultTask) ||
                    !(await rebootResultTask).Success)
                {
                    return new UpdateFirmwareResult(false, Defines.UpdaterError.RebootFailed, true, logMessage, null, driveLetter);
                }

                return new UpdateFirmwareResult(true, Defines.UpdaterError.None, false, logMessage, null, driveLetter);
            }
            finally
            {
                // This runs on every return path, including early returns and exceptions, so the
                // busy flag and the state always reset to Idle.
                if (!string.IsNullOrEmpty(extractFolderPath))
                {
                    IOService.DeleteFolder(extractFolderPath);
                }

                UpdaterState = RfidReaderUpdaterState.Idle;
                IsUpdating = false;
            }
        }
    }
}
