using System;
using System.IO;
using System.Threading.Tasks;
using DeviceInterfaces.RfidReader;
using DeviceInterfaces.RfidReader.Requests.AT;
using DeviceInterfaces.RfidReader.Update;
using CoreResources.MVVM;
using DeviceUpdaterLibrary.Models;
using DeviceUpdaterLibrary.Interfaces;

namespace DeviceUpdaterLibrary.Services.Updater
{
    /// <summary>
    /// This class is used to update the firmware of the current readers (with a dMON bootloader).
    /// </summary>
    public class ReaderUpdaterService : BindableBase, IRfidReaderUpdaterService, IReportUpdateProgress
    {
        private bool isUpdating;
        private RfidReaderUpdaterState updaterState;
        private double updateProgress;
        private readonly RfidReaderInterface rfidReaderInterface;
        private readonly int processTimeout = Defines.DEFAULT_PROCESS_TIMEOUT_MS;
        private readonly uint rebootTimeout = Defines.DEFAULT_REBOOT_TIMEOUT_MS;

        /// <summary>
        /// Initializes the device updater service.
        /// </summary>
        /// <param name="rfidReaderInterface">The RFID reader interface. Must not be null.</param>
        /// <param name="processTimeout">Max time in ms to wait for the updater to complete.</param>
        /// <param name="rebootTimeout">Time in ms to wait before triggering the reboot.</param>
        public ReaderUpdaterService(RfidReaderInterface rfidReaderInterface, int processTimeout = Defines.DEFAULT_PROCESS_TIMEOUT_MS, uint rebootTimeout = Defines.DEFAULT_REBOOT_TIMEOUT_MS)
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
        public bool IsUpdating { get => isUpdating; private set => SetProperty(ref isUpdating, value); }
        /// <summary>
        /// Used to check the updater's operating state and get additional information.
        /// </summary>
        public RfidReaderUpdaterState UpdaterState { get => updaterState; private set => SetProperty(ref updaterState, value); }
        /// <summary>
        /// This property is always true for this service.
        /// </summary>
        public bool HasUpdateProgress => true;
        /// <summary>
        /// The value is the percentage in range 0 to 1, i.e. (0.0 - 1.0). This is only supported for readers that support the dMON bootloader.
        /// </summary>
        public double UpdateProgress { get => updateProgress; private set => SetProperty(ref updateProgress, value); }

        /// <summary>
        /// This function starts the reader updater procedure and updates the device firmware.
        /// </summary>
        /// <param name="firmwareInformation">The firmware information. This must match the device firmware version.</param>
        /// <param name="firmwareFilePath">The file to flash in the reader.</param>
        /// <param name="trySetRegister">If set to true, it will ensure that the dontincludeitintag2image register is active.</param>
        /// <returns>A UpdateFirmwareResult with the status of the updater.</returns>
        public async Task<UpdateFirmwareResult> UpdateFirmwareAsync(FirmwareInformation firmwareInformation, string firmwareFilePath, bool trySetRegister = false)
        {
            if (firmwareInformation == null)
                throw new ArgumentNullException(nameof(firmwareInformation));

            if (firmwareFilePath == null)
                throw new ArgumentNullException(nameof(firmwareFilePath));

            if (IsUpdating)
            {
                return new UpdateFirmwareResult(false, Defines.UpdaterError.UpdaterIsBusy);
            }

            IsUpdating = true;
            // Progress is reset here so that values left from an earlier run do not show while the
            // archive is extracted.
            UpdateProgress = 0.0;

            string extractFolderPath = null;
            try
            {
                UpdaterState = RfidReaderUpdaterState.ExtractingFiles;
                // Unlike BtrUpdaterService, this call passes no retry count, so the default of
                // GetTemporaryDirectory applies.
                if (!IOService.GetTemporaryDirectory(out extractFolderPath, out string logMessage))
                {
                    return new UpdateFirmwareResult(false, Defines.UpdaterError.FolderNotCreated, true, logMessage);
                }
                var unzipFilesSuccess = await Task.Run(() => IOService.UnzipFiles(firmwareFilePath, extractFolderPath, out logMessage));
                if (!unzipFilesSuccess)
                {
                    logMessage += $"Folder: {extractFolderPath}";
                    return new UpdateFirmwareResult(false, Defines.UpdaterError.UnzipFailed, true, logMessage);
                }
                UpdaterState = RfidReaderUpdaterState.Updating;

                // Register 210 is written only when it currently reads 0. Any other value is left
                // unchanged, and failures to read or write the register abort the update before
                // flashing.
                if (trySetRegister)
                {
                    if (!rfidReaderInterface.HandleATRequestAsync(new GetConfigurationRegisterRequest(210), out var getRegisterResultTask) ||
                        !(await getRegisterResultTask).Success)
                    {
                        return new UpdateFirmwareResult(false, Defines.UpdaterError.GetRegisterFailed);
                    }

                    if (getRegisterResultTask.Result.RegisterValue == 0)
                    {
                        if (!rfidReaderInterface.HandleATRequestAsync(new SetConfigurationRegisterRequest(210, 14, Defines.REGISTER_PASSWORD), out var setRegisterResultTask) ||
                            !(await setRegisterResultTask).Success)
                        {
                            return new UpdateFirmwareResult(false, Defines.UpdaterError.SetRegisterFailed);
                        }
                    }
                }

                // The archive must contain image.bin at its root. A missing or unreadable file
                // becomes FileNotFound.
                var filePath = Path.Combine(extractFolderPath, "image.bin");
                byte[] bytes;
                try
                {
                    var fileInfo = new FileInfo(filePath);

                    using (var stream = new FileStream(filePath, FileMode.Open))
                    using (var reader = new BinaryReader(stream))
                    {
                        // The whole image is held in memory. The cast to int limits its size to
                        // int.MaxValue bytes, and the result of Read is not checked against the
                        // length.
                        bytes = new byte[fileInfo.Length];
                        reader.Read(bytes, 0, (int)fileInfo.Length);
                    }
                }
                catch (Exception)
                {
                    return new UpdateFirmwareResult(false, Defines.UpdaterError.FileNotFound);
                }

                // This object is passed as the progress sink, and the reader interface reports
                // back through ReportProgress.
                var updateResult = await rfidReaderInterface.UpdateFirmwareAsync(bytes, this);
                if (updateResult.Success)
                {
                    return new UpdateFirmwareResult(true, Defines.UpdaterError.None, false, logMessage);
                }

                // Named arguments are used here so that the reader error is attached as the internal
                // error state; the update cannot simply be restarted.
                return new UpdateFirmwareResult(
                    false,
                    Defines.UpdaterError.InternalDeviceUpdateRoutineFailed,
                    canRestart: false,
                    logMessage,
                    internalErrorState: updateResult.Error);
            }
            finally
            {
                if (!string.IsNullOrEmpty(extractFolderPath))
                {
                    IOService.DeleteFolder(extractFolderPath);
                }

                UpdaterState = RfidReaderUpdaterState.Idle;
                IsUpdating = false;
            }
        }

        /// <summary>
        /// Callback for the update progress
        /// </summary>
        /// <param name="progressPercent">The progress of the update (percent)</param>
        public void ReportProgress(int progressPercent)
        {
            // Reports that arrive outside an update are ignored, so progress stays at its last
            // value after the flag is cleared.
            if (!IsUpdating) return;
            // The percent is scaled to 0..1, so for example 45 becomes 0.45. Values are not
            // clamped.
            UpdateProgress = progressPercent / 100.0;
        }
    }
}
