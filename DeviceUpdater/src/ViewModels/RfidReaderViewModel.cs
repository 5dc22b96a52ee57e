/*
 * Presents one connected RFID reader to the UI: reads its identity and configuration over AT
 * commands, picks a firmware catalogue, and runs downloads, firmware updates, keyboard-layout
 * changes and the switch to HID. The constructor starts GetAllInformationAsync. It sets State as
 * information is gathered, then either falls back to bootloader mode or moves UpdateState to
 * firmware selection. It can also start a queued update job for the reader's serial number.
 * Commands call UpdateReaderAsync, SetKeyboardLanguageAsync and SwitchToHidAsync, and these are
 * gated by IsUpdating or UpdateState. One CancellationToken, cancelled in Dispose, stops the
 * information loop, the bootloader keep-alive loop and a running update.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CoreResources.MVVM;
using DeviceInterfaces.Core.CommandInterfaces;
using DeviceInterfaces.Core.CommandInterfaces.BootLoader;
using DeviceInterfaces.Core.CommandInterfaces.AT;
using DeviceInterfaces.Core.CommunicationInterfaces;
using DeviceInterfaces.RfidReader;
using DeviceInterfaces.RfidReader.Requests.AT;
using DeviceInterfaces.RfidReader.Requests.BootLoader;
using DeviceUpdater.DesignTime;
using DeviceUpdater.ExtensionMethods;
using DeviceUpdater.Factories;
using DeviceUpdater.Interfaces;
using DeviceUpdater.Models;
using DeviceUpdater.Resources.Localization;
using DeviceUpdater.Services;
using static DeviceUpdaterLibrary.Defines;
using DeviceUpdaterLibrary.Interfaces;
using DeviceUpdaterLibrary.Models;

namespace DeviceUpdater.ViewModels
{
    /// <summary>
    /// Each property setter goes through SetProperty, so bound views are notified only when a value
    /// actually changes.
    /// </summary>
    public class RfidReaderViewModel : BindableBase, IDisposable, IDeviceViewModel
    {
        /// <summary>
        /// Makes Dispose(bool) run its cleanup at most once.
        /// </summary>
        private bool isDisposed;

        /// <summary>
        /// UpdaterError.None maps to an empty string, so a successful result shows no error message.
        /// </summary>
        private static readonly Dictionary<UpdaterError, string> HumanReadableUpdaterErrors = new Dictionary<UpdaterError, string>
        {
            { UpdaterError.None, string.Empty },
            { UpdaterError.UpdaterIsBusy, StringResources.UpdaterErrorIsBusy },
            { UpdaterError.NotSpecified, StringResources.UpdaterErrorNotSpecified },
            { UpdaterError.DownloadFailed, StringResources.UpdaterErrorDownloadFailed },
            { UpdaterError.FolderNotCreated, StringResources.UpdaterErrorFolderNotCreated },
            { UpdaterError.UnzipFailed, StringResources.UpdaterErrorUnzipFailed },
            { UpdaterError.FileNotFound, StringResources.UpdaterErrorFileNotFound },
            { UpdaterError.MissingDeviceInformation, StringResources.UpdaterErrorMissingDeviceInformation },
            { UpdaterError.MissingDriveLetter, StringResources.UpdaterErrorMissingDriveLetter },
            { UpdaterError.RebootFailed, StringResources.UpdaterErrorRebootFailed },
            { UpdaterError.GetRegisterFailed, StringResources.UpdaterErrorGetRegisterFailed },
            { UpdaterError.SetRegisterFailed, StringResources.UpdaterErrorSetRegisterFailed },
            { UpdaterError.InternalDeviceUpdateRoutineFailed, StringResources.UpdaterErrorInternalDeviceUpdateRoutineFailed },
        };

        /// <summary>
        /// The AT and bootloader requests go out through this interface; its CommunicationInterface
        /// is cached in the next field and supplies the port identifier used to ignore or remove
        /// the device.
        /// </summary>
        private readonly RfidReaderInterface rfidReaderInterface;
        private readonly ICommunicationInterface communicationInterface;

        /// <summary>
        /// Backing fields for Name, SerialNumber, FirmwareVersion and FirmwareBuild; these stay
        /// null until every identity and register read in GetAllInformationAsync succeeds.
        /// </summary>
        public string name;
        public string serialNumber;
        public string firmwareVersion;
        public string firmwareBuild;

        #region properties

        /// <summary>
        /// Tracks how far information gathering got: GetDeviceInformation while polling, then
        /// InformationAvailable, BootLoaderMode or CouldNotGetDeviceInformation.
        /// </summary>
        private RfidReaderState? state;
        public RfidReaderState? State
        {
            get => state;
            private set => SetProperty(ref state, value);
        }

        /// <summary>
        /// Tracks the update workflow separately from State; several actions run only while it
        /// equals SelectFirmware.
        /// </summary>
        private RfidReaderUpdateState? updateState;
        public RfidReaderUpdateState? UpdateState
        {
            get => updateState;
            private set => SetProperty(ref updateState, value);
        }

        /// <summary>
        /// Holds the updater only while UpdateReaderAsync runs; the finally block there sets it
        /// back to null.
        /// </summary>
        private IRfidReaderUpdaterService updaterService;
        public IRfidReaderUpdaterService UpdaterService
        {
            get => updaterService;
            private set => SetProperty(ref updaterService, value);
        }

        public RfidReaderInterface RfidReaderInterface => rfidReaderInterface;

        public ICommunicationInterface CommunicationInterface => communicationInterface;

        public string Name
        {
            get => name;
            private set => SetProperty(ref name, value);
        }

        /// <summary>
        /// Read from the communication interface on every access, so it is never cached in this
        /// view model.
        /// </summary>
        public string Identifier => CommunicationInterface.Identifier;

        public string SerialNumber
        {
            get => serialNumber;
            private set => SetProperty(ref serialNumber, value);
        }

        private Defines.Oem? oem;
        public Defines.Oem? Oem
        {
            get => oem;
            private set => SetProperty(ref oem, value);
        }

        public string FirmwareVersion
        {
            get => firmwareVersion;
            private set => SetProperty(ref firmwareVersion, value);
        }

        public string FirmwareBuild
        {
            get => firmwareBuild;
            private set => SetProperty(ref firmwareBuild, value);
        }

        /// <summary>
        /// Raw value of configuration register 200; ReaderType is derived from it together with the
        /// device name.
        /// </summary>
        private byte? readerTypeCode;
        public byte? ReaderTypeCode
        {
            get => readerTypeCode;
            private set => SetProperty(ref readerTypeCode, value);
        }

        private Defines.RfidReaderType? readerType;
        public Defines.RfidReaderType? ReaderType
        {
            get => readerType;
            private set => SetProperty(ref readerType, value);
        }

        /// <summary>
        /// Raw value of register 0x11; KeyboardLanguage holds the matching display name, or the
        /// unknown-language text if no entry in KeyboardLanguages has this register value.
        /// </summary>
        private byte? keyboardLanguageCode;
        public byte? KeyboardLanguageCode
        {
            get => keyboardLanguageCode;
            private set => SetProperty(ref keyboardLanguageCode, value);
        }

        /// <summary>
        /// Returns the collection held by Defines, so every reader view model shares the same
        /// instance.
        /// </summary>
        public ObservableCollection<Models.KeyboardLanguage> KeyboardLanguages => Defines.READER_KEYBOARD_LANGUAGES;

        private string keyboardLanguage;
        public string KeyboardLanguage
        {
            get => keyboardLanguage;
            private set => SetProperty(ref keyboardLanguage, value);
        }

        /// <summary>
        /// Set to the matching language after the information read, or to null when the register
        /// value has no match; SetKeyboardLanguageAsync then rejects null.
        /// </summary>
        private Models.KeyboardLanguage selectedKeyboardLanguage;
        public Models.KeyboardLanguage SelectedKeyboardLanguage
        {
            get => selectedKeyboardLanguage;
            set => SetProperty(ref selectedKeyboardLanguage, value);
        }

        /// <summary>
        /// True from just before the download starts until the finally block of UpdateReaderAsync;
        /// it blocks a second update, device removal and returning to firmware selection.
        /// </summary>
        private bool isUpdating;
        public bool IsUpdating
        {
            get => isUpdating;
            private set=> SetProperty(ref isUpdating, value);
        }

        /// <summary>
        /// Follows the catalogue's RecommendedFirmware whenever that changes (see
        /// FirmwareManagementService_PropertyChanged), so a manual choice can be replaced.
        /// </summary>
        private FirmwareInformation selectedFirmware;
        public FirmwareInformation SelectedFirmware
        {
            get => selectedFirmware;
            set => SetProperty(ref selectedFirmware, value);
        }

        private IFirmwareManagementService firmwareManagementService;
        public IFirmwareManagementService FirmwareManagementService
        {
            get => firmwareManagementService;
            // Moves the PropertyChanged subscription from the old service to the new one so that
            // only the current catalogue drives SelectedFirmware.
            private set
            {
                var oldValue = firmwareManagementService;
                // The handlers are moved only when SetProperty reports a change; assigning the
                // same service again leaves one subscription instead of adding a second.
                if (SetProperty(ref firmwareManagementService, value))
                {
                    if (oldValue != null)
                    {
                        oldValue.PropertyChanged -= FirmwareManagementService_PropertyChanged;
                    }

                    if (value != null)
                    {
                        firmwareManagementService.PropertyChanged += FirmwareManagementService_PropertyChanged;
                    }
                }
            }
        }

        /// <summary>
        /// Computed from LastUpdateError, so it has no setter of its own and gets notified by
        /// LastUpdateError's setter.
        /// </summary>
        public bool HasUpdateErrorMessage => !string.IsNullOrEmpty(LastUpdateError);

        private string lastUpdateError = "I am an update error";
        public string LastUpdateError
        {
            get => lastUpdateError;
            // Errors that map to an empty string (UpdaterError.None or any value missing from the
            // table) leave HasUpdateErrorMessage false.
            private set
            {
                if (SetProperty(ref lastUpdateError, value))
                {
                    NotifyPropertyChanged(nameof(HasUpdateErrorMessage));
                }
            }
        }

        #endregion

        #region commands

        private RelayCommand removeDeviceCommand;
        /// <summary>
        /// Ignored while an update runs; otherwise the reader is removed by its port identifier
        /// from DeviceManagementService.
        /// </summary>
        public RelayCommand RemoveDeviceCommand => removeDeviceCommand ?? (removeDeviceCommand = new RelayCommand(o =>
        {
            if (IsUpdating)
            {
                return;
            }

            DeviceManagementService.Instance.RemoveRfidReaderInterface(CommunicationInterface.Identifier);
        }));

        private RelayCommand startUpdateCommand;
        /// <summary>
        /// The returned task is dropped. UpdateReaderAsync itself handles a null SelectedFirmware
        /// and an update already in progress.
        /// </summary>
        public RelayCommand StartUpdateCommand => startUpdateCommand ?? (startUpdateCommand = new RelayCommand(o =>
        {
            UpdateReaderAsync(SelectedFirmware, cancellationToken);
        }));
        
        private RelayCommand setKeyboardLanguageCommand;
        /// <summary>
        /// Fire-and-forget; SetKeyboardLanguageAsync returns false without sending anything unless
        /// UpdateState is SelectFirmware and a language is selected.
        /// </summary>
        public RelayCommand SetKeyboardLanguageCommand => setKeyboardLanguageCommand ?? (setKeyboardLanguageCommand = new RelayCommand(o =>
        {
            SetKeyboardLanguageAsync(SelectedKeyboardLanguage);
        }));
        
        private RelayCommand showChangeLogCommand;
        /// <summary>
        /// Does nothing while no firmware is selected.
        /// </summary>
        public RelayCommand ShowChangeLogCommand => showChangeLogCommand ?? (showChangeLogCommand = new RelayCommand(o =>
        {
            if (SelectedFirmware != null)
                PopupService.ShowCustomPopup(StringResources.ChangelogWindowTitle, new ChangelogViewModel(SelectedFirmware));
        }));
        
        private RelayCommand returnToFirmwareSelectionCommand;
        /// <summary>
        /// Lets the user leave a finished or failed update screen, but never during a running
        /// update.
        /// </summary>
        public RelayCommand ReturnToFirmwareSelectionCommand => returnToFirmwareSelectionCommand ?? (returnToFirmwareSelectionCommand = new RelayCommand(o =>
        {
            if (IsUpdating) return;

            UpdateState = RfidReaderUpdateState.SelectFirmware;
        }));
        
        private RelayCommand switchToHidCommand;
        public RelayCommand SwitchToHidCommand => switchToHidCommand ?? (switchToHidCommand = new RelayCommand(o =>
        {
            // not awaiting the task to prevent UI blocking
            SwitchToHidAsync();
        }));

        #endregion

        /// <summary>
        /// Source of the per-reader firmware catalogue, chosen by reader type and OEM.
        /// </summary>
        private readonly GlobalFirmwareManagementService globalFirmwareManagementService = GlobalFirmwareManagementService.Instance;
        /// <summary>
        /// Created only by the runtime constructor; its token is copied into cancellationToken and
        /// passed to every delay and loop that must stop on Dispose.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource;
        private CancellationToken cancellationToken;

        /// <summary>
        /// Design-time constructor for the XAML designer. It fills the view with fixed sample
        /// values and a design-time updater that shows progress.
        /// </summary>
        public RfidReaderViewModel()
        {
            // Outside the designer this constructor refuses to run, so real instances must be
            // built with a reader interface.
            if (!IsInDesignMode)
            {
                throw new NotImplementedException();
            }

            communicationInterface = new DesignTimeSerialCommunicationInterface()
            {
                Identifier = "COM100",
                IsBusy = false,
                IsFaulted = false,
                IsOpen = true
            };

            Name = "GALNEREL RFID Reader - I have a reallllllllllllly loooonggg naaammmeeee";
            SerialNumber = "0123456789";
            FirmwareVersion = "0.00FV";
            FirmwareBuild = "0.00FB";
            ReaderTypeCode = 0xA1;
            ReaderType = Defines.RfidReaderType._ST25R3916;
            KeyboardLanguage = StringResources.LanguageUnknown;

            UpdaterService = new DesignTimeRfidReaderUpdaterService
            {
                HasUpdateProgress = true,
                IsUpdating = true,
                UpdateProgress = 1.0,
                UpdaterState = RfidReaderUpdaterState.Updating
            };
        }

        /// <summary>
        /// Runtime constructor: the token source has to exist before GetAllInformationAsync starts,
        /// because every wait there observes its token.
        /// </summary>
        public RfidReaderViewModel(RfidReaderInterface rfidReaderInterface)
        {
            cancellationTokenSource = new CancellationTokenSource();
            cancellationToken = cancellationTokenSource.Token;

            this.rfidReaderInterface = rfidReaderInterface;
            communicationInterface = rfidReaderInterface.CommunicationInterface;

            // A faulted interface is handed back to DeviceManagementService for removal, but the
            // information read below still starts.
            if (rfidReaderInterface.IsFaulted)
            {
                DeviceManagementService.Instance.RemoveRfidReaderInterface(CommunicationInterface.Identifier);
            }

            // Started without awaiting (async void), so the constructor returns at once and
            // results arrive later through property notifications.
            if (!IsInDesignMode)
            {
                GetAllInformationAsync();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The cleanup runs only when disposing is true; a finalizer call does nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (isDisposed)
            {
                return;
            }

            isDisposed = true;

            if (disposing)
            {
                // Cancelling ends the information loop, the bootloader keep-alive loop and any
                // cancellable step of a running update.
                cancellationTokenSource.Cancel();
                // Setting null goes through the property setter, which unsubscribes from the
                // catalogue's PropertyChanged event.
                FirmwareManagementService = null;
            }
        }

        /// <summary>
        /// Keeps SelectedFirmware in step with the current catalogue's recommendation; changes to
        /// any other property are ignored.
        /// </summary>
        private void FirmwareManagementService_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (FirmwareManagementService != null && e.PropertyName == nameof(FirmwareManagementService.RecommendedFirmware))
            {
                SelectedFirmware = FirmwareManagementService.RecommendedFirmware;
            }
        }

        /// <summary>
        /// Tries up to retries times to read the device information. Each try waits one second
        /// first, and the first successful result is returned. With retries 2 and two failures it
        /// returns null after about two seconds plus request time; with retries 0 it returns null
        /// at once.
        /// </summary>
        private async Task<GetDeviceInformationRequestResult> GetDeviceInformationAsync(RfidReaderInterface readerInterface,
            int retries,
            CancellationToken cancellationToken)
        {
            for (var i = 0; i < retries; i++)
            {
                // The delay observes the token, so cancellation surfaces here as an
                // OperationCanceledException thrown to the caller.
                await Task.Delay(1000, cancellationToken);

                // HandleATRequestAsync returns false when the request could not be submitted; the
                // task is awaited only when it returns true.
                var requestSuccess =
                    RfidReaderInterface.HandleATRequestAsync(new GetDeviceInformationRequest(), out var requestTask);

                if (requestSuccess && (await requestTask).Success)
                {
                    return requestTask.Result;
                }
            }
            
            // Null means every try failed; callers test with ?.Success.
            return null;
        }

        /// <summary>
        /// Reads configuration register 200 after a one-second pause. It returns null if the
        /// request could not be sent or reported failure, otherwise the result whose RegisterValue
        /// becomes ReaderTypeCode.
        /// </summary>
        private async Task<GetConfigurationRegisterRequestResult> GetReaderTypeRegisterAsync(
            RfidReaderInterface readerInterface,
            CancellationToken cancellationToken)
        {
            await Task.Delay(1000, cancellationToken);
            var success = RfidReaderInterface.HandleATRequestAsync(new GetConfigurationRegisterRequest(200), out var requestTask);

            if (!success || !(await requestTask).Success)
            {
                return null;
            }

            return requestTask.Result;
        }
        
        /// <summary>
        /// Same pattern for register 0x11, whose value becomes KeyboardLanguageCode;
        /// SetKeyboardLanguageAsync writes the same register.
        /// </summary>
        private async Task<GetConfigurationRegisterRequestResult> GetKeyboardLanguageRegisterAsync(
            RfidReaderInterface readerInterface,
            CancellationToken cancellationToken)
        {
            await Task.Delay(1000, cancellationToken);
            var success = RfidReaderInterface.HandleATRequestAsync(new GetConfigurationRegisterRequest(0x11), out var requestTask);

            if (!success || !(await requestTask).Success)
            {
                return null;
            }

            return requestTask.Result;
        }
        
        /// <summary>
        /// Same pattern for register 0xE6, whose value OemConverterService turns into Oem.
        /// </summary>
        private async Task<GetConfigurationRegisterRequestResult> GetOemRegisterAsync(
            RfidReaderInterface readerInterface,
            CancellationToken cancellationToken)
        {
            await Task.Delay(1000, cancellationToken);
            var success = RfidReaderInterface.HandleATRequestAsync(new GetConfigurationRegisterRequest(0xE6), out var requestTask);

            if (!success || !(await requestTask).Success)
            {
                return null;
            }

            return requestTask.Result;
        }
        
        /// <summary>
        /// Runs up to attemptCount rounds. Each round reads device information, then the
        /// reader-type, keyboard-language and OEM registers in that order, and returns once all
        /// four succeed. If the device information fails, the round tries to unlock the bootloader
        /// instead. A failed register read falls through to the next round without the bootloader
        /// attempt.
        /// </summary>
        private async void GetAllInformationAsync()
        {
            try
            {
                State = RfidReaderState.GetDeviceInformation;

                // Sets the round count.
                var attemptCount = 10;
                // One try on the first round and two afterwards. Counting only the waits here, a
                // reader that never answers costs about 5 + 1 + 2.5 seconds for round one, then 2
                // + 2.5 for each of the other nine, roughly 49 seconds plus request time.
                var retries = 1;
                var isFirstAttempt = true;

                for (var i = 0; i < attemptCount; i++)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // Device may not be available right after connection
                    if (isFirstAttempt)
                    {
                        // This delay takes no token, so a cancellation during these five seconds
                        // is seen at the next cancellable call.
                        await Task.Delay(5000);
                    }

                    isFirstAttempt = false;

                    var deviceInformationResult = await GetDeviceInformationAsync(RfidReaderInterface, retries, cancellationToken);

                    // A null result (all tries failed) counts as failure here and leads to the
                    // bootloader branch.
                    if (deviceInformationResult?.Success ?? false)
                    {
                        var readerTypeRegisterResult = await GetReaderTypeRegisterAsync(RfidReaderInterface, cancellationToken);

                        if (readerTypeRegisterResult?.Success ?? false)
                        {
                            var keyboardLanguageResult = await GetKeyboardLanguageRegisterAsync(RfidReaderInterface, cancellationToken);

                            if (keyboardLanguageResult?.Success ?? false)
                            {
                                var oemResult = await GetOemRegisterAsync(RfidReaderInterface, cancellationToken);

                                if (oemResult?.Success == true)
                                {
                                    Name = deviceInformationResult.Name;
                                    SerialNumber = deviceInformationResult.SerialNumber;
                                    FirmwareVersion = deviceInformationResult.FirmwareVersion;
                                    FirmwareBuild = deviceInformationResult.FirmwareBuild;
                                    // The OEM and reader type are taken from the registers read in
                                    // this round, so all values shown come from one successful
                                    // pass.
                                    Oem = OemConverterService.GetOemFromRegisterValue(oemResult.RegisterValue);
                                    KeyboardLanguageCode = keyboardLanguageResult.RegisterValue;

                                    // Matches the register value against the shared language
                                    // table; a code with no entry shows the unknown-language text
                                    // instead.
                                    var keyboardLanguage = KeyboardLanguages.FirstOrDefault(o => o.RegisterValue == KeyboardLanguageCode);

                                    if (keyboardLanguage != null)
                                    {
                                        KeyboardLanguage = keyboardLanguage.Name;
                                        SelectedKeyboardLanguage = keyboardLanguage;
                                    }
                                    else
                                    {
                                        KeyboardLanguage = StringResources.LanguageUnknown;
                                        SelectedKeyboardLanguage = null;
                                    }

                                    ReaderTypeCode = readerTypeRegisterResult.RegisterValue;
                                    // The device name and the register-200 code together choose
                                    // the reader type, which then selects the firmware catalogue
                                    // and, later, the updater.
                                    ReaderType = ReaderTypeService.GetReaderType(deviceInformationResult.Name, ReaderTypeCode);

                                    // Assigning through the property subscribes to this
                                    // catalogue's recommendation changes before the first
                                    // recommendation is read below.
                                    FirmwareManagementService =
                                        globalFirmwareManagementService.GetFirmwareManagementService(ReaderType, Oem.Value);

                                    // May be null if no catalogue exists for this type and OEM;
                                    // UpdateReaderAsync then refuses to start.
                                    SelectedFirmware = FirmwareManagementService?.RecommendedFirmware;

                                    State = RfidReaderState.InformationAvailable;

                                    // A queued update job for this serial number takes priority
                                    // over manual selection.
                                    if (SerialNumber != null && UpdateJobService.Instance.RfidReaderUpdateJobs.TryGetValue(SerialNumber, out var firmwareInformation) && firmwareInformation != null)
                                    {
                                        UpdateState = RfidReaderUpdateState.UpdateJobStartup;

                                        // The job is removed before the update starts, so a
                                        // reconnect after reboot does not run it again.
                                        UpdateJobService.Instance.RfidReaderUpdateJobs.Remove(SerialNumber);

                                        // not awaiting the task to prevent UI blocking
                                        UpdateReaderAsync(firmwareInformation, cancellationToken);
                                    }
                                    else
                                    {
                                        UpdateState = RfidReaderUpdateState.SelectFirmware;
                                    }

                                    return;
                                }
                            }
                        }
                    }
                    else
                    {
                        // device may have booted into the bootloader. try to send the unlock command and proceed with update

                        cancellationToken.ThrowIfCancellationRequested();

                        // Switches the interface to bootloader requests before sending the unlock;
                        // if unlocking fails, the AT interface is restored below.
                        RfidReaderInterface.EnableBootLoaderInterface();
                        
                        var unlockRequestSuccess = RfidReaderInterface.HandleBootLoaderRequestAsync(new UnlockBootLoaderRequest(), out var requestTask);

                        // Success here ends the information read in BootLoaderMode. Name,
                        // SerialNumber, firmware version, build and Oem stay unset, so reports for
                        // this reader carry nulls.
                        if (unlockRequestSuccess && (await requestTask).Success)
                        {
                            // In bootloader mode the identity registers cannot be read, so the
                            // reader type is forced to a fixed code and the OEM to Galnerel in
                            // order to pick a firmware catalogue. The updater factory later
                            // receives this same reader type.
                            ReaderType = Defines.RfidReaderType.SmdHfModule2;
                            FirmwareManagementService = globalFirmwareManagementService.GetFirmwareManagementService(ReaderType, Defines.Oem.Galnerel);
                            UpdateState = RfidReaderUpdateState.SelectFirmware;
                            State = RfidReaderState.BootLoaderMode;

                            // don't await the task here, so the boot loader message is being send continuously
                            KeepBootLoaderDeviceAlive();

                            SelectedFirmware = FirmwareManagementService?.RecommendedFirmware;

                            return;
                        }
                        
                        // Restores AT mode so the next round's device-information request can be
                        // sent again.
                        RfidReaderInterface.EnableATCommandInterface();
                    }

                    // From the second round on, each device-information read gets two tries.
                    retries = 2;
                    await Task.Delay(2500, cancellationToken);
                }

                // Reached after all rounds fail without a successful information read or
                // bootloader unlock.
                State = RfidReaderState.CouldNotGetDeviceInformation;
            }
            catch (OperationCanceledException)
            {
                // Cancellation from Dispose or any cancellable delay ends the read in the same
                // failure state.
                State = RfidReaderState.CouldNotGetDeviceInformation;
            }
        }

        /// <summary>
        /// Sends the unlock request repeatedly for as long as this instance lives. It waits ten
        /// seconds after each completed request and five seconds when a request could not be
        /// submitted. Only cancellation ends the loop.
        /// </summary>
        private async void KeepBootLoaderDeviceAlive()
        {
            try
            {
                while (true)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // The loop does not check whether the unlock succeeded; only whether the
                    // request was submitted decides the next wait.
                    if (RfidReaderInterface.HandleBootLoaderRequestAsync(new UnlockBootLoaderRequest(), out var requestTask))
                    {
                        await requestTask;
                        await Task.Delay(10000, cancellationToken);
                        continue;
                    }

                    await Task.Delay(5000, cancellationToken);
                }
            }
            catch (OperationCanceledException)
            {
                // task has been cancelled
            }
        }

        /// <summary>
        /// Sends one result record to ReportService. It combines the device's current firmware
        /// (version and build), the target firmware's version and file name, the port identifier,
        /// the serial number and the customer ID derived from Oem. The empty strings in the
        /// parameter defaults are passed on when the caller gives no error, message or drive
        /// letter.
        /// </summary>
        private void ReportProgress(FirmwareInformation firmwareInformation, bool result, string error = "", string message = "", string driveLetter = "")
        {
            ReportService.Instance.ReportProgress(
                OemConverterService.GetCustomerIDFromOem(Oem),
                FirmwareVersion,
                FirmwareBuild,
                string.Empty,
                firmwareInformation.FirmwareVersion,
                firmwareInformation.FileName,
                CommunicationInterface.Identifier,
                driveLetter,
                SerialNumber,
                result,
                error,
                message);
        }

        /// <summary>
        /// Runs one update: download, then create the updater for ReaderType, then flash. It moves
        /// UpdateState through each stage and logs, reports and returns false on the first failure.
        /// It returns true only when the updater reports success. It is started from the command or
        /// from an update job, and neither caller awaits it.
        /// </summary>
        private async Task<bool> UpdateReaderAsync(FirmwareInformation firmwareInformation, CancellationToken cancellationToken)
        {
            if (firmwareInformation == null)
            {
                LogService.Instance.AddMessage(StringResources.FirmwareUpdateCouldNotStart, SerialNumber);
                LogService.Instance.AddMessage(StringResources.NoFirmwareSelected, SerialNumber);
                return false;
            }

            // Only one update per reader at a time; a second start is dropped without any log or
            // report.
            if (IsUpdating)
            {
                return false;
            }

            // Confirmation is asked only when the user started from firmware selection; an update
            // job starts in UpdateJobStartup and skips the dialog. Confirmed is read right after
            // ShowCustomPopup returns.
            if (UpdateState == RfidReaderUpdateState.SelectFirmware)
            {
                var dialog = new StartUpdateConfirmationViewModel(true, false);
                PopupService.ShowCustomPopup(StringResources.ConfirmationRequiredTitle, dialog);

                if (!dialog.Confirmed)
                {
                    return false;
                }
            }

            // Set before the first await so that a second command arriving during the download is
            // rejected, and LastUpdateError is cleared so an earlier failure stops showing.
            IsUpdating = true;
            LastUpdateError = null;

            try
            {
                LogService.Instance.AddMessage(StringResources.FirmwareDownloadStarted, SerialNumber);
                UpdateState = RfidReaderUpdateState.DownloaderRunning;

                // FirmwareManagementService is used without a null check here; it comes from the
                // information read or the bootloader branch.
                var downloadResult = await FirmwareManagementService.DownloadFirmware(
                    firmwareInformation);

                if (!downloadResult.Success)
                {
                    LogService.Instance.AddMessage(StringResources.FirmwareUpdateFailed, SerialNumber);
                    LogService.Instance.AddMessage(StringResources.FirmwareDownloadFailed, SerialNumber);
                    UpdateState = RfidReaderUpdateState.DownloaderFailed;

                    ReportProgress(firmwareInformation, false, UpdaterError.DownloadFailed.ToString(), downloadResult.Exception?.Message);

                    return false;
                }

                LogService.Instance.AddMessage(StringResources.FirmwareDownloadSuccessful, SerialNumber);

                cancellationToken.ThrowIfCancellationRequested();

                // The factory picks the updater from the reader type; in bootloader mode this is
                // the fixed type set in GetAllInformationAsync.
                var updaterService = RfidReaderUpdaterServiceFactory.CreateUpdaterService(RfidReaderInterface, ReaderType);
            
                if (updaterService == null)
                {
                    ReportProgress(firmwareInformation, false, "InternalError", "Failed to create updater");
                    LogService.Instance.AddMessage(StringResources.FailedToCreateUpdater, SerialNumber);
                    UpdateState = RfidReaderUpdateState.UpdaterFailedCanRestart;
                    return false;
                }

                UpdaterService = updaterService;

                LogService.Instance.AddMessage(StringResources.FirmwareUpdateStarted, SerialNumber);
                UpdateState = RfidReaderUpdateState.UpdaterRunning;

                // The last argument is false only when the reader was found in bootloader mode, so
                // the updater knows whether the device was reached over AT commands.
                var updateFirmwareResult = await updaterService.UpdateFirmwareAsync(
                    firmwareInformation, 
                    downloadResult.FilePath, 
                    State != RfidReaderState.BootLoaderMode);

                if (updateFirmwareResult.Success)
                {
                    LogService.Instance.AddMessage(StringResources.FirmwareUpdateSuccessful, SerialNumber);
                    UpdateState = RfidReaderUpdateState.UpdaterSuccessful;

                    // The port is closed first, then ignored for ten seconds, so the rebooting
                    // reader is not re-attached while the view model is torn down.
                    await RfidReaderInterface.CommunicationInterface.CloseInterfaceAsync();

                    // ignore this com port for 10 seconds so the reader won't be attached after it reboots 
                    DeviceManagementService.Instance.IgnoreComPort(CommunicationInterface.Identifier,
                        DateTime.Now.Add(new TimeSpan(0, 0, 10)));
                    
                    // Waits five seconds so the success state stays visible before the reader is
                    // removed from the list.
                    await Task.Delay(5000);
                    DeviceManagementService.Instance.RemoveRfidReaderInterface(
                        CommunicationInterface.Identifier);
                }
                else
                {
                    // The same human-readable text goes to the log and to LastUpdateError;
                    // CanRestart decides whether the UI offers a retry.
                    LogService.Instance.AddMessage(StringResources.FirmwareUpdateFailed + " (" + UpdateFirmwareResultErrorToHumanReadableError(updateFirmwareResult.ErrorState) + ")", SerialNumber);
                    LastUpdateError = UpdateFirmwareResultErrorToHumanReadableError(updateFirmwareResult.ErrorState);
                    UpdateState = updateFirmwareResult.CanRestart ? RfidReaderUpdateState.UpdaterFailedCanRestart : RfidReaderUpdateState.UpdaterFailed;
                }

                // Reported for success and failure alike; the more specific InternalErrorState is
                // preferred and ErrorState is used when it is null.
                ReportProgress(firmwareInformation, updateFirmwareResult.Success, updateFirmwareResult.InternalErrorState?.ToString() ?? updateFirmwareResult.ErrorState.ToString(), updateFirmwareResult.LogMessage, updateFirmwareResult.DriveLetter);

                return updateFirmwareResult.Success;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is reported and ends in the non-restartable failure state.
                ReportProgress(firmwareInformation, false, "UpdateCancelled");
                LogService.Instance.AddMessage(StringResources.FirmwareUpdateCancelled, SerialNumber);
                UpdateState = RfidReaderUpdateState.UpdaterFailed;
                return false;
            }
            finally
            {
                // Runs on every path after IsUpdating was set, including failures and
                // cancellation, so the reader never stays locked in updating.
                IsUpdating = false;
                UpdaterService = null;
            }
        }
        
        /// <summary>
        /// Writes the chosen language into register 0x11 and updates the shown language without
        /// reading it back. It then offers a reboot. The result is true once the write succeeded,
        /// whether or not the reboot was requested or worked.
        /// </summary>
        public async Task<bool> SetKeyboardLanguageAsync(Models.KeyboardLanguage language)
        {
            // only set keyboard layout if not already in the update process
            if (UpdateState != RfidReaderUpdateState.SelectFirmware)
            {
                return false;
            }

            if (language == null)
            {
                return false;
            }

            // A null third argument is passed for this register, where the write in
            // SwitchToHidAsync passes a fixed string.
            var requestSuccess = RfidReaderInterface.HandleATRequestAsync(new SetConfigurationRegisterRequest(0x11, language.RegisterValue, null), out var task);
            var result = requestSuccess && (await task).Success;

            if (!result)
            {
                LogService.Instance.AddMessage(StringResources.KeyboardLayoutChangedFailed, SerialNumber);
                return false;
            }

            // The local copy is updated only after a confirmed write, so a failed write leaves the
            // shown language unchanged.
            KeyboardLanguageCode = language.RegisterValue;
            KeyboardLanguage = language.Name;

            var dialog = new ChangeKeyboardLayoutResultViewModel();
            PopupService.ShowCustomPopup(StringResources.InformationWindowTitle, dialog);

            LogService.Instance.AddMessage(StringResources.KeyboardLayoutChangedSuccessful, SerialNumber);

            // After a successful reboot the port is ignored for ten seconds and the reader is
            // removed, so it is re-detected fresh afterwards.
            if (dialog.RebootNow)
            {
                var rebootRequestSuccess = RfidReaderInterface.HandleATRequestAsync(new DeviceInterfaces.RfidReader.Requests.AT.RebootRequest(1000), out var rebootTask);
                result = rebootRequestSuccess && (await rebootTask).Success;

                if (result)
                {
                    DeviceManagementService.Instance.IgnoreComPort(CommunicationInterface.Identifier,
                        DateTime.Now.Add(new TimeSpan(0, 0, 10)));
                    DeviceManagementService.Instance.RemoveRfidReaderInterface(CommunicationInterface.Identifier);
                }
            }

            return true;
        }

        /// <summary>
        /// Sets bit 0x40 of register 0x00 while keeping the other bits, then reboots the reader.
        /// For example, a read value of 0x05 is written back as 0x45. A read value of 0x45 already
        /// has the bit, so nothing is written and the reader is only dropped. The result is true in
        /// both cases, even if the reboot fails.
        /// </summary>
        public async Task<bool> SwitchToHidAsync()
        {
            if (UpdateState != RfidReaderUpdateState.SelectFirmware)
            {
                return false;
            }

            // The register is read first because the write must keep its other bits.
            var getRequestSuccess = RfidReaderInterface.HandleATRequestAsync(new GetConfigurationRegisterRequest(0x00), out var getTask);
            var getResult = getRequestSuccess && (await getTask).Success;

            if (!getResult)
            {
                LogService.Instance.AddMessage(StringResources.RegisterGetFailed, SerialNumber);
                // On a failed read, getTask.Result is used for the error text; if the request
                // could not be queued at all, getTask is null and no text is shown.
                PopupService.ShowCustomPopup(StringResources.ChangeDeviceInterfaceWindowTitle, new ChangeDeviceInterfaceResultViewModel(false, getTask?.Result.ErrorMessage.RemoveQuotationMarks()));

                return false;
            }

            // When the bit is already set, no write or reboot is sent; the port is ignored for ten
            // seconds and the reader is removed.
            if ((getTask.Result.RegisterValue & 0x40) == 0x40)
            {
                LogService.Instance.AddMessage(StringResources.RegisterAlreadySet, SerialNumber);
                DeviceManagementService.Instance.IgnoreComPort(CommunicationInterface.Identifier, DateTime.Now.Add(new TimeSpan(0, 0, 10)));
                DeviceManagementService.Instance.RemoveRfidReaderInterface(CommunicationInterface.Identifier);

                return true;
            }

            // OR-ing with 0x40 changes only that bit; the value is cast back to byte because the
            // OR yields an int.
            var setRequestSuccess = RfidReaderInterface.HandleATRequestAsync(new SetConfigurationRegisterRequest(0x00, (byte)(getTask.Result.RegisterValue | 0x40), "iamreallysure"), out var setTask);
            var setResult = setRequestSuccess && (await setTask).Success;

            if (!setResult)
            {
                LogService.Instance.AddMessage(StringResources.RegisterSetFailed, SerialNumber);
                // Mirrors the read-failure path: an unsubmitted request shows no error text.
                PopupService.ShowCustomPopup(StringResources.ChangeDeviceInterfaceWindowTitle, new ChangeDeviceInterfaceResultViewModel(false, setTask?.Result.ErrorMessage.RemoveQuotationMarks()));

                return false;
            }

            LogService.Instance.AddMessage(StringResources.RegisterSetSuccessful, SerialNumber);

            // The port is ignored and the reader removed only when the reboot request succeeds;
            // otherwise the reader stays listed with the new value written.
            var rebootRequestSuccess = RfidReaderInterface.HandleATRequestAsync(new DeviceInterfaces.RfidReader.Requests.AT.RebootRequest(1000), out var task);
            var result = rebootRequestSuccess && (await task).Success;

            if (result)
            {
                DeviceManagementService.Instance.IgnoreComPort(CommunicationInterface.Identifier,
                    DateTime.Now.Add(new TimeSpan(0, 0, 10)));
                DeviceManagementService.Instance.RemoveRfidReaderInterface(CommunicationInterface.Identifier);
            }

            return true;
        }

        /// <summary>
        /// Maps an updater error to its display text; a value missing from the table gives an empty
        /// string, like UpdaterError.None.
        /// </summary>
        private static string UpdateFirmwareResultErrorToHumanReadableError(UpdaterError error)
        {
            return HumanReadableUpdaterErrors.TryGetValue(error, out var humanReadableError) ? humanReadableError : string.Empty;
        }
    }
}
