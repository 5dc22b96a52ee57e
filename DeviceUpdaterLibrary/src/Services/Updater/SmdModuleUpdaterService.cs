/*
 * Updates the firmware of an SMD module through an RFID reader interface and exposes the busy
 * state, stage and progress for binding. UpdateFirmwareAsync unpacks the firmware archive into a
 * temporary folder and can first make sure a configuration register is set. It then reads
 * image.bin from the unpacked files and hands its bytes to the reader, with this object as the
 * progress sink. The reader calls ReportProgress during the update, which feeds UpdateProgress. A
 * finally block removes the temporary folder and returns the service to Idle, whether the update
 * succeeds, fails or throws.
 */
using CoreResources.MVVM;
using DeviceInterfaces.Core.CommandInterfaces.AT;
using DeviceInterfaces.RfidReader;
using DeviceInterfaces.RfidReader.Requests.AT;
using DeviceInterfaces.RfidReader.Update;
using DeviceUpdaterLibrary.Interfaces;
using DeviceUpdaterLibrary.Models;
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace DeviceUpdaterLibrary.Services.Updater
{
    public class SmdModuleUpdaterService : BindableBase, IRfidReaderUpdaterService, IReportUpdateProgress
    {
        /// <summary>
        /// Set for the whole of one UpdateFirmwareAsync call; a second call made during that time
        /// returns UpdaterIsBusy at once instead of running.
        /// </summary>
        private bool isUpdating = false;
        private RfidReaderUpdaterState updaterState = RfidReaderUpdaterState.Idle;
        private double updateProgress = 0.0;

        private readonly RfidReaderInterface rfidReaderInterface;
        private readonly int processTimeout = Defines.DEFAULT_PROCESS_TIMEOUT_MS;
        private readonly uint rebootTimeout = Defines.DEFAULT_REBOOT_TIMEOUT_MS;

        public SmdModuleUpdaterService(RfidReaderInterface rfidReaderInterface, int processTimeout = Defines.DEFAULT_PROCESS_TIMEOUT_MS, uint rebootTimeout = Defines.DEFAULT_REBOOT_TIMEOUT_MS)
        {
            this.rfidReaderInterface = rfidReaderInterface ?? throw new ArgumentNullException("rfidReaderInterface");
            this.processTimeout = processTimeout;
            this.rebootTimeout = rebootTimeout;
        }

        public bool IsUpdating
        {
            get { return isUpdating; }
            set { SetProperty(ref isUpdating, value); }
        }

        public RfidReaderUpdaterState UpdaterState
        {
            get { return updaterState; }
            set { SetProperty(ref updaterState, value); }
        }

        /// <summary>
        /// Always true, telling consumers that UpdateProgress carries real values for this updater.
        /// </summary>
        public bool HasUpdateProgress => true;

        public double UpdateProgress
        {
            get { return updateProgress; }
            private set { SetProperty(ref updateProgress, value); }
        }

        public async Task<UpdateFirmwareResult> UpdateFirmwareAsync(FirmwareInformation firmwareInformation, string firmwareFilePath, bool trySetRegister)
        {
            if (firmwareInformation == null)
            {
                throw new ArgumentNullException("firmwareInformation");
            }

            if (firmwareFilePath == null)
            {
                throw new ArgumentNullException("firmwareFilePath");
            }

            // The busy check sits before the try, so a refused call does not run the finally block
            // and clear the flag of the update already in progress.
            if (IsUpdating)
            {
                return new UpdateFirmwareResult(false, Defines.UpdaterError.UpdaterIsBusy, true);
            }
            IsUpdating = true;
            UpdateProgress = 0;

            string extractFolderPath = null;
            try
            {
                UpdaterState = RfidReaderUpdaterState.ExtractingFiles;
                // The temporary folder is tried again up to CREATE_TEMP_FOLDER_RETRIES times.
                if (!IOService.GetTemporaryDirectory(out extractFolderPath, out string logMessage, Defines.CREATE_TEMP_FOLDER_RETRIES))
                {
                    return new UpdateFirmwareResult(false, Defines.UpdaterError.FolderNotCreated, true, logMessage);
                }

                // Unzipping runs on the thread pool, so the awaiting caller is not blocked; on
                // failure, the folder path is appended to the returned log text.
                if (!await Task.Run(() => IOService.UnzipFiles(firmwareFilePath, extractFolderPath, out logMessage)))
                {
                    logMessage += $"Folder: {extractFolderPath}";
                    return new UpdateFirmwareResult(false, Defines.UpdaterError.UnzipFailed, true, logMessage);
                }

                UpdaterState = RfidReaderUpdaterState.Updating;

                if (trySetRegister)
                {
                    // If the request cannot be queued, the short-circuit skips awaiting the task
                    // and the update stops with GetRegisterFailed.
                    if (!rfidReaderInterface.HandleATRequestAsync(new GetConfigurationRegisterRequest(210), out Task<GetConfigurationRegisterRequestResult> getRegisterTask) || !(await getRegisterTask).Success)
                    {
                        return new UpdateFirmwareResult(false, Defines.UpdaterError.GetRegisterFailed, true);
                    }

                    // The register is written only when it currently reads 0; any other value is
                    // left as it is.
                    if (getRegisterTask.Result.RegisterValue == 0)
                    {
                        if (!rfidReaderInterface.HandleATRequestAsync(new SetConfigurationRegisterRequest(210, 14, Defines.REGISTER_PASSWORD), out Task<SetConfigurationRegisterRequestResult> setRegisterTask) || !(await setRegisterTask).Success)
                        {
                            return new UpdateFirmwareResult(false, Defines.UpdaterError.SetRegisterFailed, true);
                        }
                    }

                    getRegisterTask = null;
                }

                byte[] binaryData;
                // The archive must contain image.bin at its top level; a missing or unreadable
                // file ends the update with FileNotFound.
                string imagePath = Path.Combine(extractFolderPath, "image.bin");

                try
                {
                    FileInfo fileInfo = new FileInfo(imagePath);
                    using (BinaryReader reader = new BinaryReader(new FileStream(imagePath, FileMode.Open)))
                    {
                        binaryData = new byte[fileInfo.Length];
                        reader.Read(binaryData, 0, (int)fileInfo.Length);
                    }
                }
                catch (Exception)
                {
                    return new UpdateFirmwareResult(false, Defines.UpdaterError.FileNotFound, true);
                }

                // This service is passed as the IReportUpdateProgress sink, so progress from the
                // reader arrives through ReportProgress.
                var updateResult = await rfidReaderInterface.UpdateSmdModuleFirmwareAsync(binaryData, this);
                if (updateResult.Success)
                {
                    return new UpdateFirmwareResult(true, Defines.UpdaterError.None, false, logMessage);
                }
                else
                {
                    return new UpdateFirmwareResult(false, Defines.UpdaterError.InternalDeviceUpdateRoutineFailed, false, logMessage, internalErrorState: updateResult.Error);
                }
            }
            finally
            {
                // Cleanup runs on every exit after the busy check, including early returns and
                // exceptions; the folder is deleted only when a path was set.
                if (!string.IsNullOrEmpty(extractFolderPath))
                {
                    IOService.DeleteFolder(extractFolderPath);
                }
                UpdaterState = RfidReaderUpdaterState.Idle;
                IsUpdating = false;
            }
        }

        public void ReportProgress(int progressPercent)
        {
            // Reports that arrive outside an update are ignored, so a late report cannot change
            // progress after the service returns to Idle. For example, 45 becomes 0.45.
            if (!IsUpdating)
            {
                return;
            }

            //We get progress percent as an integer in range (0, 100), we need to normalize to a double in range (0.0, 1.0)
            UpdateProgress = progressPercent / 100.0;
        }
    }
}
