/*
 * Presents one reader attached over HID. The constructor reads serial, firmware version, reader
 * type, OEM and keyboard layout from the device, then picks a matching firmware management service
 * and driver installer and derives UpdateState. Commands write the keyboard layout register,
 * switch the reader into CDC mode to queue a firmware update job keyed by serial number, show the
 * changelog or install a driver. Two subscriptions keep state live: RecommendedFirmware changes
 * overwrite SelectedFirmware, and every installer property change reruns RefreshUpdateState.
 * Dispose releases both subscriptions.
 */
using CoreResources.MVVM;
using DeviceUpdater.Factories;
using DeviceUpdater.Interfaces;
using DeviceUpdater.Models;
using DeviceUpdater.Resources.Localization;
using DeviceUpdater.Services;
using DeviceUpdaterLibrary.Interfaces;
using DeviceUpdaterLibrary.Models;
using NetFramework.HidReader;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using static Defines;

namespace DeviceUpdater.ViewModels
{
    public class HidReaderViewModel : BindableBase, IDisposable, IDeviceViewModel
    {
        #region Attributes
        /// <summary>
        /// Config register addresses passed to GetConfigRegister in the constructor;
        /// KeyboardLayoutRegister is also written by SetKeyboardLanguageCommand.
        /// </summary>
        private const byte ReaderTypeRegister = 200;
        private const byte OemRegister = 230;
        private const byte KeyboardLayoutRegister = 17;

        private bool isDisposed;
        /// <summary>
        /// Null only after the parameterless constructor; every command that calls
        /// HidReaderInterface uses it without a null check.
        /// </summary>
        private readonly HidReaderInterface hidReaderInterface;
        public string serialNumber;
        public string firmwareVersion;
        private byte? readerTypeCode;
        private RfidReaderType? readerType;
        private Oem? oem;
        private byte? keyboardLanguageCode;
        private string keyboardLanguage;
        private bool isUpdating;
        private KeyboardLanguage selectedKeyboardLanguage;
        private RelayCommand setKeyboardLanguageCommand;
        private RelayCommand startUpdateCommand;
        private RelayCommand showChangeLogCommand;
        private RelayCommand switchToCdcCommand;
        private RelayCommand installDeviceDriverCommand;
        private RelayCommand returnToFirmwareSelectionCommand;
        private FirmwareInformation selectedFirmware;
        private IFirmwareManagementService firmwareManagementService;
        #endregion

        /// <summary>
        /// Starts at SelectFirmware; RefreshUpdateState may overwrite it in either constructor.
        /// </summary>
        private HidReaderUpdateState? updateState = HidReaderUpdateState.SelectFirmware;
        /// <summary>
        /// Shared service that hands out a firmware management service for a reader type and OEM
        /// pair.
        /// </summary>
        private readonly GlobalFirmwareManagementService globalFirmwareManagementService = GlobalFirmwareManagementService.Instance;
        /// <summary>
        /// Null when the factory has no installer for the reader type; each use in this class
        /// checks for null first.
        /// </summary>
        private readonly IDeviceDriverInstallerService deviceDriverInstallerService;

        #region Constructor
        /// <summary>
        /// Builds the view model from fixed sample values without touching hardware. With no
        /// installer service, RefreshUpdateState leaves UpdateState at SelectFirmware, and
        /// Identifier returns null.
        /// </summary>
        public HidReaderViewModel()
        {
            SerialNumber = "0123456789";
            FirmwareVersion = "0.00FV";
            ReaderTypeCode = 0xA1;
            ReaderType = RfidReaderType._ST25R3916;
            KeyboardLanguage = StringResources.LanguageUnknown;
            deviceDriverInstallerService = null;

            RefreshUpdateState();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        //The bulk of the clean-up code is implemented in Dispose(bool)
        protected virtual void Dispose(bool disposing)
        {
            // A second call does nothing, so Dispose may be called more than once.
            if (isDisposed) return;

            isDisposed = true;
            // Assigning null goes through the FirmwareManagementService setter, which detaches the
            // handler from the old service.
            if (disposing)
            {
                //Clean-up (sub-)objects
                FirmwareManagementService = null;
                
                //Unsubscribe from events
                if (deviceDriverInstallerService != null)
                {
                    deviceDriverInstallerService.PropertyChanged -= DeviceDriverInstallerService_PropertyChanged;
                }
            }      
        }

        /// <summary>
        /// All device reads here are synchronous, so construction blocks on device I/O and on the
        /// retry sleeps.
        /// </summary>
        public HidReaderViewModel(HidReaderInterface hidReaderInterface)
        {
            this.hidReaderInterface = hidReaderInterface;

            #region Read reader information
            // Polls up to two times, sleeping 100 ms after each miss, while the serial still reads
            // "00000000". For example, "00000000" then "12345678" breaks on the second pass. The
            // serial is read again afterwards, so it can still be "00000000" if both polls
            // returned that.
            int retry = 2;
            while (retry-- > 0)
            {
                if (hidReaderInterface.GetSerial() != "00000000")
                {
                    break;
                }

                Thread.Sleep(100);
            }

            SerialNumber = hidReaderInterface.GetSerial();
            FirmwareVersion = hidReaderInterface.GetFWVersion();
            ReaderTypeCode = hidReaderInterface.GetConfigRegister(ReaderTypeRegister);
            // The raw register byte is cast directly to the enum, and C# accepts bytes that match
            // no defined member.
            ReaderType = (RfidReaderType)ReaderTypeCode.Value;
            Oem = OemConverterService.GetOemFromRegisterValue(hidReaderInterface.GetConfigRegister(OemRegister));
            KeyboardLanguageCode = hidReaderInterface.GetConfigRegister(KeyboardLayoutRegister);
            // Matches the register byte against each entry's RegisterValue. With no match, the
            // layout shows as unknown and nothing is selected, so SetKeyboardLanguageCommand
            // returns early until the user picks one.
            var availableKeyboardLanguage = KeyboardLanguages.FirstOrDefault(o => o.RegisterValue == keyboardLanguageCode);
            if (availableKeyboardLanguage != null)
            {
                KeyboardLanguage = availableKeyboardLanguage.Name;
                SelectedKeyboardLanguage = availableKeyboardLanguage;
            }
            else
            {
                KeyboardLanguage = StringResources.LanguageUnknown;
                SelectedKeyboardLanguage = null;
            }

            // The setter subscribes to the service before SelectedFirmware is seeded, so later
            // RecommendedFirmware changes keep the selection in step. A null service leaves
            // SelectedFirmware null.
            FirmwareManagementService = globalFirmwareManagementService.GetFirmwareManagementService(ReaderType, Oem.Value);
            SelectedFirmware = FirmwareManagementService?.RecommendedFirmware;
            #endregion

            // Drops any job queued under this serial, so a job added by an earlier
            // StartUpdateCommand does not carry over to this instance.
            UpdateJobService.Instance.RfidReaderUpdateJobs.Remove(SerialNumber);

            if (ReaderType != null)
            {
                // The factory result may be null; only a non-null installer gets the handler.
                deviceDriverInstallerService = DeviceDriverInstallerServiceFactory.CreateInstallerService(ReaderType.Value);

                if (deviceDriverInstallerService != null)
                {
                    deviceDriverInstallerService.PropertyChanged += DeviceDriverInstallerService_PropertyChanged;
                }

                RefreshUpdateState();
            }
        }
        #endregion

        #region Properties
        public HidReaderInterface HidReaderInterface
        {
            get
            {
                return hidReaderInterface;
            }
        }

        public string Identifier
        {
            get
            {
                // Device path of the HID interface, or null when built without one.
                return hidReaderInterface?.DevicePath;
            }
        }

        public string SerialNumber
        {
            get
            {
                return serialNumber;
            }
            private set
            {
                SetProperty(ref serialNumber, value);
            }
        }

        public Oem? Oem
        {
            get
            {
                return oem;
            }
            private set
            {
                SetProperty(ref oem, value);
            }
        }

        public string FirmwareVersion
        {
            get
            {
                return firmwareVersion;
            }
            private set
            {
                SetProperty(ref firmwareVersion, value);
            }
        }

        public byte? ReaderTypeCode
        {
            get
            {
                return readerTypeCode;
            }
            private set
            {
                SetProperty(ref readerTypeCode, value);
            }
        }

        public RfidReaderType? ReaderType
        {
            get
            {
                return readerType;
            }
            private set
            {
                SetProperty(ref readerType, value);
            }
        }

        public byte? KeyboardLanguageCode
        {
            get
            {
                return keyboardLanguageCode;
            }
            private set
            {
                SetProperty(ref keyboardLanguageCode, value);
            }
        }

        public string KeyboardLanguage
        {
            get
            {
                return keyboardLanguage;
            }
            private set
            {
                SetProperty(ref keyboardLanguage, value);
            }
        }

        public bool IsUpdating
        {
            get
            {
                return isUpdating;
            }
            private set
            {
                SetProperty(ref isUpdating, value);
            }
        }

        public ObservableCollection<KeyboardLanguage> KeyboardLanguages
        {
            get
            {
                return Defines.READER_KEYBOARD_LANGUAGES;
            }
        }

        public KeyboardLanguage SelectedKeyboardLanguage
        {
            get
            {
                return selectedKeyboardLanguage;
            }
            set
            {
                SetProperty(ref selectedKeyboardLanguage, value);
            }
        }

        public HidReaderUpdateState? UpdateState
        {
            get
            {
                return updateState;
            }
            set
            {
                SetProperty(ref updateState, value);
            }
        }

        public FirmwareInformation SelectedFirmware
        {
            get
            {
                return selectedFirmware;
            }
            set
            {
                SetProperty(ref selectedFirmware, value);
            }
        }

        public IFirmwareManagementService FirmwareManagementService
        {
            get
            {
                return firmwareManagementService;
            }
            // Handlers are swapped only when SetProperty reports a change, so assigning the same
            // service twice neither doubles nor drops the handler. For example, A to B detaches A
            // and attaches B; B to null only detaches B.
            private set
            {
                var oldFirmwareManagementService = firmwareManagementService;
                if (SetProperty(ref firmwareManagementService, value))
                {
                    if (oldFirmwareManagementService != null)
                    {
                        oldFirmwareManagementService.PropertyChanged -= FirmwareManagementService_PropertyChanged;
                    }

                    if (value != null)
                    {
                        firmwareManagementService.PropertyChanged += FirmwareManagementService_PropertyChanged;
                    }
                }
            }
        }

        public IDeviceDriverInstallerService DeviceDriverInstallerService
        {
            get
            {
                return deviceDriverInstallerService;
            }
        }
        #endregion

        #region Commands
        public RelayCommand SetKeyboardLanguageCommand
        {
            get
            {
                if (setKeyboardLanguageCommand == null)
                {
                    setKeyboardLanguageCommand = new RelayCommand(o =>
                    {
                        // Ignored while no layout is selected or while StartUpdateCommand is
                        // running.
                        if (SelectedKeyboardLanguage == null || IsUpdating) return;

                        // On success, the local code and name are taken from the selection rather
                        // than read back from the register. On failure, only a log entry is
                        // written and no popup appears.
                        if (HidReaderInterface.SetConfigRegister(KeyboardLayoutRegister, SelectedKeyboardLanguage.RegisterValue))
                        {
                            KeyboardLanguageCode = SelectedKeyboardLanguage.RegisterValue;
                            KeyboardLanguage = SelectedKeyboardLanguage.Name;
                            var viewModel = new ChangeKeyboardLayoutResultViewModel();
                            PopupService.ShowCustomPopup(StringResources.InformationWindowTitle, viewModel);
                            LogService.Instance.AddMessage(StringResources.KeyboardLayoutChangedSuccessful, SerialNumber);

                            // RebootNow is read after ShowCustomPopup returns, so the device is
                            // reset only if the user set it in that popup.
                            if (viewModel.RebootNow)
                            {
                                HidReaderInterface.ResetDevice();
                            }
                        }
                        else
                        {
                            LogService.Instance.AddMessage(StringResources.KeyboardLayoutChangedFailed, SerialNumber);
                        }
                    });
                }
                return setKeyboardLanguageCommand;
            }
        }

        public RelayCommand StartUpdateCommand
        {
            get
            {
                if (startUpdateCommand == null)
                {
                    startUpdateCommand = new RelayCommand(o =>
                    {
                        // Without a selected firmware nothing happens, not even the confirmation
                        // popup.
                        if (SelectedFirmware == null) return;

                        if (SelectedFirmware != null)
                        {                          
                            try
                            {
                                var viewModel = new StartUpdateConfirmationViewModel(true, true);
                                PopupService.ShowCustomPopup(StringResources.ConfirmationRequiredTitle, viewModel);

                                // Declining ends here; the finally block still sets IsUpdating
                                // back to false.
                                if (!viewModel.Confirmed) return;

                                // Makes SetKeyboardLanguageCommand and SwitchToCdcCommand return
                                // early while the switch is attempted.
                                IsUpdating = true;

                                LogService.Instance.AddMessage(StringResources.TrySwitchToCdc, SerialNumber);
                                // The firmware is not written here. A successful switch only
                                // queues the selected firmware in UpdateJobService under this
                                // serial.
                                if (HidReaderInterface.SetIntoCDCMode())
                                {
                                    UpdateJobService.Instance.RfidReaderUpdateJobs.Add(SerialNumber, SelectedFirmware);
                                    LogService.Instance.AddMessage(StringResources.SwitchToCdcSuccessful, SerialNumber);
                                }
                                else
                                {
                                    LogService.Instance.AddMessage(StringResources.SwitchToCdcFailed, SerialNumber);

                                    LogService.Instance.AddMessage(StringResources.TryUnlockCdc, SerialNumber);
                                    // Fallback after a failed switch: the serial, parsed as uint,
                                    // goes to UnlockCDC. uint.Parse throws for a serial that is
                                    // not a decimal number in uint range, and finally still resets
                                    // IsUpdating.
                                    if (HidReaderInterface.UnlockCDC(uint.Parse(SerialNumber)))
                                    {
                                        UpdateJobService.Instance.RfidReaderUpdateJobs.Add(SerialNumber, SelectedFirmware);
                                        LogService.Instance.AddMessage(StringResources.UnlockCdcSuccessful, SerialNumber);
                                    }
                                    else
                                    {
                                        // Reached only when both the switch and the unlock fail.
                                        // UpdateState shows the failure and the outcome goes to
                                        // ReportService.
                                        UpdateState = HidReaderUpdateState.SwitchToCdcFailed;
                                        ReportProgress(SelectedFirmware, false, "CouldNotChangeIntoCDC", "");
                                        LogService.Instance.AddMessage(StringResources.UnlockCdcFailed, SerialNumber);
                                    }
                                }
                            }
                            finally
                            {
                                // Runs on every exit path, including the decline and any
                                // exception.
                                IsUpdating = false;
                            }
                        }
                    });
                }
                return startUpdateCommand;
            }
        }

        public RelayCommand ShowChangeLogCommand
        {
            get
            {
                if (showChangeLogCommand == null)
                {
                    showChangeLogCommand = new RelayCommand(o =>
                    {
                        if (SelectedFirmware != null)
                        {
                            PopupService.ShowCustomPopup(StringResources.ChangelogWindowTitle, new ChangelogViewModel(SelectedFirmware));
                        }
                    });
                }
                return showChangeLogCommand;
            }
        }

        public RelayCommand SwitchToCdcCommand
        {
            get
            {
                if (switchToCdcCommand == null)
                {
                    switchToCdcCommand = new RelayCommand(o =>
                    {
                        if (IsUpdating) return;

                        // Passes false, so no unlock is tried. Success only logs and queues no
                        // update job; failure logs and shows a result popup.
                        SwitchToCdc(false);
                    });
                }
                return switchToCdcCommand;
            }
        }

        public RelayCommand InstallDeviceDriverCommand
        {
            get
            {
                if (installDeviceDriverCommand == null)
                {
                    installDeviceDriverCommand = new RelayCommand(o =>
                    {
                        // With no installer for this reader type, the command does nothing.
                        if (deviceDriverInstallerService == null) return;

                        // Prevents a second concurrent install and a reinstall of a driver that is
                        // already present.
                        if (!deviceDriverInstallerService.DriverIsInstalled && !deviceDriverInstallerService.IsInstalling)
                        {
                            // The continuation runs on the synchronization context that was
                            // current when the command executed, so the popups open from there.
                            // MissingRights leads to the restart-as-administrator dialog; any
                            // other result shows the install result popup, whether it succeeded or
                            // not.
                            deviceDriverInstallerService.InstallDriverAsync().ContinueWith((r) =>
                            {
                                if (r.Result.DriverInstallError == DeviceDriverInstallError.MissingRights)
                                {
                                    PopupService.ShowCustomPopup(StringResources.ElevatedPrivilegesRequiredWindowTitle, new AppRestartAsAdministratorViewModel());
                                }
                                else
                                { 
                                    if (r.Result.Success)
                                    {
                                        PopupService.ShowCustomPopup(StringResources.DriverInstallationWindowTitle, new DeviceDriverInstallerResultViewModel(r.Result));
                                    }
                                    else
                                    {
                                        PopupService.ShowCustomPopup(StringResources.DriverInstallationWindowTitle, new DeviceDriverInstallerResultViewModel(r.Result));
                                    }
                                }
                            }, TaskScheduler.FromCurrentSynchronizationContext());
                        }
                    });
                }
                return installDeviceDriverCommand;
            }
        }

        public RelayCommand ReturnToFirmwareSelectionCommand
        {
            get
            {
                if (returnToFirmwareSelectionCommand == null)
                {
                    returnToFirmwareSelectionCommand = new RelayCommand(o =>
                    {
                        // Reevaluates instead of forcing SelectFirmware, so the view stays on a
                        // driver state while a driver is installing or missing.
                        RefreshUpdateState();
                    });
                }
                return returnToFirmwareSelectionCommand;
            }
        }
        #endregion

        /// <summary>
        /// Picks the state by priority: installing beats missing, and SelectFirmware applies when
        /// there is no installer or the driver is present. For example, IsInstalling true with
        /// DriverIsInstalled false gives InstallingDeviceDriver.
        /// </summary>
        private void RefreshUpdateState()
        {
            if (deviceDriverInstallerService != null)
            {
                if (deviceDriverInstallerService.IsInstalling)
                {
                    UpdateState = HidReaderUpdateState.InstallingDeviceDriver;
                    return;
                }
                else if (!deviceDriverInstallerService.DriverIsInstalled)
                {
                    UpdateState = HidReaderUpdateState.MissingDeviceDriver;
                    return;
                }
            }
           
            UpdateState = HidReaderUpdateState.SelectFirmware;
        }

        /// <summary>
        /// Reacts only to RecommendedFirmware changes, and a new recommendation replaces any
        /// firmware the user picked by hand.
        /// </summary>
        private void FirmwareManagementService_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (FirmwareManagementService != null && e.PropertyName == nameof(FirmwareManagementService.RecommendedFirmware))
            {
                SelectedFirmware = FirmwareManagementService.RecommendedFirmware;
            }
        }

        /// <summary>
        /// Any installer property change, whatever its name, reevaluates UpdateState.
        /// </summary>
        private void DeviceDriverInstallerService_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            RefreshUpdateState();
        }

        /// <summary>
        /// Returns true as soon as SetIntoCDCMode succeeds. With unlockIfRequired, a failed switch
        /// is retried through UnlockCDC, and if that also fails the result is reported, logged and
        /// shown in a popup. Without it, a failure is logged and shown.
        /// </summary>
        private bool SwitchToCdc(bool unlockIfRequired)
        {
            if (HidReaderInterface.SetIntoCDCMode())
            {
                LogService.Instance.AddMessage(StringResources.SwitchToCdcSuccessful, SerialNumber);
                return true;
            }

            if (unlockIfRequired)
            {
                LogService.Instance.AddMessage(StringResources.SwitchToCdcFailed, SerialNumber);

                LogService.Instance.AddMessage(StringResources.TryUnlockCdc, SerialNumber);
                if (HidReaderInterface.UnlockCDC(uint.Parse(SerialNumber)))
                {
                    LogService.Instance.AddMessage(StringResources.UnlockCdcSuccessful, SerialNumber);
                    return true;
                }

                // ReportProgress reads FirmwareVersion and FileName from the firmware it is given,
                // so SelectedFirmware must be set on this path.
                ReportProgress(SelectedFirmware, false, "CouldNotChangeIntoCDC");
                LogService.Instance.AddMessage(StringResources.UnlockCdcFailed, SerialNumber);

                var viewModel = new ChangeDeviceInterfaceResultViewModel(false, null);
                PopupService.ShowCustomPopup(StringResources.ChangeDeviceInterfaceWindowTitle, viewModel);
                return false;
            }
            else
            {
                LogService.Instance.AddMessage(StringResources.SwitchToCdcFailed, SerialNumber);

                var viewModel = new ChangeDeviceInterfaceResultViewModel(false, null);
                PopupService.ShowCustomPopup(StringResources.ChangeDeviceInterfaceWindowTitle, viewModel);
                return false;
            }
        }

        /// <summary>
        /// Forwards to ReportService by position: the OEM-derived customer ID, current firmware
        /// version, two empty fields, target firmware version and file name, the interface label
        /// "HID", another empty field, the serial, then result, error and message. Most of these
        /// are strings, so a swapped position would still compile.
        /// </summary>
        private void ReportProgress(FirmwareInformation firmwareInformation, bool result, string error = "", string message = "")
        {
            ReportService.Instance.ReportProgress(
                OemConverterService.GetCustomerIDFromOem(Oem),
                FirmwareVersion,
                "",
                "",
                firmwareInformation.FirmwareVersion,
                firmwareInformation.FileName,
                "HID",
                "",
                SerialNumber,
                result,
                error,
                message
                );
        }
    }
}
