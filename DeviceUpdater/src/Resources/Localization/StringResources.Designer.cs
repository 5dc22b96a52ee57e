namespace DeviceUpdater.Resources.Localization {
    /// <summary>
    ///   Eine stark typisierte Ressourcenklasse zum Suchen von lokalisierten Zeichenfolgen usw.
    /// </summary>
    // Diese Klasse wurde von der StronglyTypedResourceBuilder automatisch generiert
    // -Klasse über ein Tool wie ResGen oder Visual Studio automatisch generiert.
    // Um einen Member hinzuzufügen oder zu entfernen, bearbeiten Sie die .ResX-Datei und führen Sie anschließend ResGen
    // mit der /str-Option erneut aus, oder Sie erstellen Ihr VS-Projekt neu.
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "15.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class StringResources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal StringResources() {
        }
        
        /// <summary>
        ///   Gibt die zwischengespeicherte ResourceManager-Instanz zurück, die von dieser Klasse verwendet wird.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("DeviceUpdater.Resources.Localization.StringResources", typeof(StringResources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Überschreibt die CurrentUICulture-Eigenschaft des aktuellen Threads für alle
        ///   Ressourcenzuordnungen, die diese stark typisierte Ressourcenklasse verwenden.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        public static string ApplicationTitle {
            get {
                return ResourceManager.GetString("ApplicationTitle", resourceCulture);
            }
        }
        
        public static string BootloaderMode {
            get {
                return ResourceManager.GetString("BootloaderMode", resourceCulture);
            }
        }

        public static string BootloaderModeFlashRequest {
            get {
                return ResourceManager.GetString("BootloaderModeFlashRequest", resourceCulture);
            }
        }
        
        public static string Cancel {
            get {
                return ResourceManager.GetString("Cancel", resourceCulture);
            }
        }
        
        public static string ChangeDeviceInterfaceFailed {
            get {
                return ResourceManager.GetString("ChangeDeviceInterfaceFailed", resourceCulture);
            }
        }
        
        public static string ChangeDeviceInterfaceSuccessful {
            get {
                return ResourceManager.GetString("ChangeDeviceInterfaceSuccessful", resourceCulture);
            }
        }
        
        public static string ChangeDeviceInterfaceWindowTitle {
            get {
                return ResourceManager.GetString("ChangeDeviceInterfaceWindowTitle", resourceCulture);
            }
        }
        
        public static string ChangelogVersion {
            get {
                return ResourceManager.GetString("ChangelogVersion", resourceCulture);
            }
        }
        
        public static string ChangelogWindowTitle {
            get {
                return ResourceManager.GetString("ChangelogWindowTitle", resourceCulture);
            }
        }
        
        public static string CheckInternetConnection {
            get {
                return ResourceManager.GetString("CheckInternetConnection", resourceCulture);
            }
        }
        
        public static string CommunicationInterfaceIdentifier {
            get {
                return ResourceManager.GetString("CommunicationInterfaceIdentifier", resourceCulture);
            }
        }
        
        public static string Configuration {
            get {
                return ResourceManager.GetString("Configuration", resourceCulture);
            }
        }
        
        public static string ConfirmationRequiredTitle {
            get {
                return ResourceManager.GetString("ConfirmationRequiredTitle", resourceCulture);
            }
        }
        
        public static string CouldNotGetDeviceInformation {
            get {
                return ResourceManager.GetString("CouldNotGetDeviceInformation", resourceCulture);
            }
        }
        
        public static string CurrentFirmwareVersion {
            get {
                return ResourceManager.GetString("CurrentFirmwareVersion", resourceCulture);
            }
        }
        
        public static string CurrentKeyboardLanguage {
            get {
                return ResourceManager.GetString("CurrentKeyboardLanguage", resourceCulture);
            }
        }
        
        public static string CurrentSoftwareVersion {
            get {
                return ResourceManager.GetString("CurrentSoftwareVersion", resourceCulture);
            }
        }
        
        public static string DeviceName {
            get {
                return ResourceManager.GetString("DeviceName", resourceCulture);
            }
        }
        
        public static string DeviceType {
            get {
                return ResourceManager.GetString("DeviceType", resourceCulture);
            }
        }
        
        public static string DeviceWillReboot {
            get {
                return ResourceManager.GetString("DeviceWillReboot", resourceCulture);
            }
        }
        
        public static string DisconnectAndRemoveDevice {
            get {
                return ResourceManager.GetString("DisconnectAndRemoveDevice", resourceCulture);
            }
        }
        
        public static string DoNotRemoveDevice {
            get {
                return ResourceManager.GetString("DoNotRemoveDevice", resourceCulture);
            }
        }
        
        public static string DownloadingFirmware {
            get {
                return ResourceManager.GetString("DownloadingFirmware", resourceCulture);
            }
        }
        
        public static string DownloadingFirmwareFailed {
            get {
                return ResourceManager.GetString("DownloadingFirmwareFailed", resourceCulture);
            }
        }
        
        public static string DriverInstallationFailed {
            get {
                return ResourceManager.GetString("DriverInstallationFailed", resourceCulture);
            }
        }
        
        public static string DriverInstallationSuccessful {
            get {
                return ResourceManager.GetString("DriverInstallationSuccessful", resourceCulture);
            }
        }
        
        public static string DriverInstallationWindowTitle {
            get {
                return ResourceManager.GetString("DriverInstallationWindowTitle", resourceCulture);
            }
        }
        
        public static string DriverInstallErrorDownloadFailed {
            get {
                return ResourceManager.GetString("DriverInstallErrorDownloadFailed", resourceCulture);
            }
        }
        
        public static string DriverInstallErrorFileNotFound {
            get {
                return ResourceManager.GetString("DriverInstallErrorFileNotFound", resourceCulture);
            }
        }
        
        public static string DriverInstallErrorFolderNotCreated {
            get {
                return ResourceManager.GetString("DriverInstallErrorFolderNotCreated", resourceCulture);
            }
        }
        
        public static string DriverInstallErrorInstallationFailed {
            get {
                return ResourceManager.GetString("DriverInstallErrorInstallationFailed", resourceCulture);
            }
        }
        
        public static string DriverInstallErrorIsBusy {
            get {
                return ResourceManager.GetString("DriverInstallErrorIsBusy", resourceCulture);
            }
        }
        
        public static string DriverInstallErrorMissingRights {
            get {
                return ResourceManager.GetString("DriverInstallErrorMissingRights", resourceCulture);
            }
        }
        
        public static string DriverInstallErrorParseError {
            get {
                return ResourceManager.GetString("DriverInstallErrorParseError", resourceCulture);
            }
        }
        
        public static string DriverInstallErrorUnzipFailed {
            get {
                return ResourceManager.GetString("DriverInstallErrorUnzipFailed", resourceCulture);
            }
        }
        
        public static string DriverInstallErrorWrongHash {
            get {
                return ResourceManager.GetString("DriverInstallErrorWrongHash", resourceCulture);
            }
        }
        
        public static string ElevatedPrivilegesRequiredMessage {
            get {
                return ResourceManager.GetString("ElevatedPrivilegesRequiredMessage", resourceCulture);
            }
        }
        
        public static string ElevatedPrivilegesRequiredWindowTitle {
            get {
                return ResourceManager.GetString("ElevatedPrivilegesRequiredWindowTitle", resourceCulture);
            }
        }
        
        public static string Error {
            get {
                return ResourceManager.GetString("Error", resourceCulture);
            }
        }
        
        public static string FailedToCreateUpdater {
            get {
                return ResourceManager.GetString("FailedToCreateUpdater", resourceCulture);
            }
        }
        
        public static string FirmwareDownloadFailed {
            get {
                return ResourceManager.GetString("FirmwareDownloadFailed", resourceCulture);
            }
        }
        
        public static string FirmwareDownloadStarted {
            get {
                return ResourceManager.GetString("FirmwareDownloadStarted", resourceCulture);
            }
        }
        
        public static string FirmwareDownloadSuccessful {
            get {
                return ResourceManager.GetString("FirmwareDownloadSuccessful", resourceCulture);
            }
        }
        
        public static string FirmwareUpdateCancelled {
            get {
                return ResourceManager.GetString("FirmwareUpdateCancelled", resourceCulture);
            }
        }
        
        public static string FirmwareUpdateCouldNotStart {
            get {
                return ResourceManager.GetString("FirmwareUpdateCouldNotStart", resourceCulture);
            }
        }
        
        public static string FirmwareUpdateFailed {
            get {
                return ResourceManager.GetString("FirmwareUpdateFailed", resourceCulture);
            }
        }
        
        public static string FirmwareUpdateStarted {
            get {
                return ResourceManager.GetString("FirmwareUpdateStarted", resourceCulture);
            }
        }
        
        public static string FirmwareUpdateSuccessful {
            get {
                return ResourceManager.GetString("FirmwareUpdateSuccessful", resourceCulture);
            }
        }
        
        public static string GetDeviceInformation {
            get {
                return ResourceManager.GetString("GetDeviceInformation", resourceCulture);
            }
        }
        
        public static string HasToChangeToCdc {
            get {
                return ResourceManager.GetString("HasToChangeToCdc", resourceCulture);
            }
        }
        
        public static string InformationCategory {
            get {
                return ResourceManager.GetString("InformationCategory", resourceCulture);
            }
        }
        
        public static string InformationWindowTitle {
            get {
                return ResourceManager.GetString("InformationWindowTitle", resourceCulture);
            }
        }
        
        public static string InstallDriver {
            get {
                return ResourceManager.GetString("InstallDriver", resourceCulture);
            }
        }
        
        public static string InstallDriverRequest {
            get {
                return ResourceManager.GetString("InstallDriverRequest", resourceCulture);
            }
        }
        
        public static string InstallingDeviceDriver {
            get {
                return ResourceManager.GetString("InstallingDeviceDriver", resourceCulture);
            }
        }
        
        public static string KeyboardCategory {
            get {
                return ResourceManager.GetString("KeyboardCategory", resourceCulture);
            }
        }
        
        public static string KeyboardChangeRequiresReboot {
            get {
                return ResourceManager.GetString("KeyboardChangeRequiresReboot", resourceCulture);
            }
        }
        
        public static string KeyboardLayoutChanged {
            get {
                return ResourceManager.GetString("KeyboardLayoutChanged", resourceCulture);
            }
        }
        
        public static string KeyboardLayoutChangedFailed {
            get {
                return ResourceManager.GetString("KeyboardLayoutChangedFailed", resourceCulture);
            }
        }
        
        public static string KeyboardLayoutChangedSuccessful {
            get {
                return ResourceManager.GetString("KeyboardLayoutChangedSuccessful", resourceCulture);
            }
        }
        
        public static string LanguageEnglish {
            get {
                return ResourceManager.GetString("LanguageEnglish", resourceCulture);
            }
        }
        
        public static string LanguageFrench {
            get {
                return ResourceManager.GetString("LanguageFrench", resourceCulture);
            }
        }
        
        public static string LanguageGerman {
            get {
                return ResourceManager.GetString("LanguageGerman", resourceCulture);
            }
        }
        
        public static string LanguageMixedGermanEnglish {
            get {
                return ResourceManager.GetString("LanguageMixedGermanEnglish", resourceCulture);
            }
        }
        
        public static string LanguageUnknown {
            get {
                return ResourceManager.GetString("LanguageUnknown", resourceCulture);
            }
        }
        
        public static string MissingDeviceDriver {
            get {
                return ResourceManager.GetString("MissingDeviceDriver", resourceCulture);
            }
        }
        
        public static string NewSoftwareVersion {
            get {
                return ResourceManager.GetString("NewSoftwareVersion", resourceCulture);
            }
        }
        
        public static string NewSoftwareVersionAvailable {
            get {
                return ResourceManager.GetString("NewSoftwareVersionAvailable", resourceCulture);
            }
        }
        
        public static string NewSoftwareVersionDownload {
            get {
                return ResourceManager.GetString("NewSoftwareVersionDownload", resourceCulture);
            }
        }
        
        public static string NewSoftwareVersionTitle {
            get {
                return ResourceManager.GetString("NewSoftwareVersionTitle", resourceCulture);
            }
        }
        
        public static string No {
            get {
                return ResourceManager.GetString("No", resourceCulture);
            }
        }
        
        public static string NoFirmwareSelected {
            get {
                return ResourceManager.GetString("NoFirmwareSelected", resourceCulture);
            }
        }
        
        public static string Ok {
            get {
                return ResourceManager.GetString("Ok", resourceCulture);
            }
        }
        
        public static string PleaseWait {
            get {
                return ResourceManager.GetString("PleaseWait", resourceCulture);
            }
        }
        
        public static string ReaderTypeBluetoothCableProgrammer {
            get {
                return ResourceManager.GetString("ReaderTypeBluetoothCableProgrammer", resourceCulture);
            }
        }
        
        public static string ReaderTypeBluetoothReader {
            get {
                return ResourceManager.GetString("ReaderTypeBluetoothReader", resourceCulture);
            }
        }
        
        public static string ReaderTypeDefaultReader {
            get {
                return ResourceManager.GetString("ReaderTypeDefaultReader", resourceCulture);
            }
        }
        
        public static string ReaderTypeDesktopReader {
            get {
                return ResourceManager.GetString("ReaderTypeDesktopReader", resourceCulture);
            }
        }
        
        public static string ReaderTypeMidRangeReader {
            get {
                return ResourceManager.GetString("ReaderTypeMidRangeReader", resourceCulture);
            }
        }
        
        public static string ReaderTypeOemModule {
            get {
                return ResourceManager.GetString("ReaderTypeOemModule", resourceCulture);
            }
        }
        
        public static string ReaderTypeShortRangeReader {
            get {
                return ResourceManager.GetString("ReaderTypeShortRangeReader", resourceCulture);
            }
        }
        
        public static string ReaderTypeSmdModule {
            get {
                return ResourceManager.GetString("ReaderTypeSmdModule", resourceCulture);
            }
        }
        
        public static string ReaderTypeTrayReader {
            get {
                return ResourceManager.GetString("ReaderTypeTrayReader", resourceCulture);
            }
        }
        
        public static string RecommendedFirmwareVersion {
            get {
                return ResourceManager.GetString("RecommendedFirmwareVersion", resourceCulture);
            }
        }
        
        public static string RegisterAlreadySet {
            get {
                return ResourceManager.GetString("RegisterAlreadySet", resourceCulture);
            }
        }
        
        public static string RegisterGetFailed {
            get {
                return ResourceManager.GetString("RegisterGetFailed", resourceCulture);
            }
        }
        
        public static string RegisterSetFailed {
            get {
                return ResourceManager.GetString("RegisterSetFailed", resourceCulture);
            }
        }
        
        public static string RegisterSetSuccessful {
            get {
                return ResourceManager.GetString("RegisterSetSuccessful", resourceCulture);
            }
        }
        
        public static string RemoveDevice {
            get {
                return ResourceManager.GetString("RemoveDevice", resourceCulture);
            }
        }
        
        public static string RestartNow {
            get {
                return ResourceManager.GetString("RestartNow", resourceCulture);
            }
        }
        
        public static string RetrieveFirmwareList {
            get {
                return ResourceManager.GetString("RetrieveFirmwareList", resourceCulture);
            }
        }
        
        public static string RetrieveFirmwareListFailed {
            get {
                return ResourceManager.GetString("RetrieveFirmwareListFailed", resourceCulture);
            }
        }
        
        public static string RetrieveFirmwareListFailedRetryPrompt {
            get {
                return ResourceManager.GetString("RetrieveFirmwareListFailedRetryPrompt", resourceCulture);
            }
        }
        
        public static string RetrieveFirmwareListSuccessful {
            get {
                return ResourceManager.GetString("RetrieveFirmwareListSuccessful", resourceCulture);
            }
        }
        
        public static string RetrievingFirmwareList {
            get {
                return ResourceManager.GetString("RetrievingFirmwareList", resourceCulture);
            }
        }
        
        public static string SearchDevices {
            get {
                return ResourceManager.GetString("SearchDevices", resourceCulture);
            }
        }
        
        public static string SerialNumber {
            get {
                return ResourceManager.GetString("SerialNumber", resourceCulture);
            }
        }
        
        public static string SetKeyboardLanguage {
            get {
                return ResourceManager.GetString("SetKeyboardLanguage", resourceCulture);
            }
        }
        
        public static string ShowChangelog {
            get {
                return ResourceManager.GetString("ShowChangelog", resourceCulture);
            }
        }
        
        public static string StartUpdate {
            get {
                return ResourceManager.GetString("StartUpdate", resourceCulture);
            }
        }
        
        public static string SwitchToCdcFailed {
            get {
                return ResourceManager.GetString("SwitchToCdcFailed", resourceCulture);
            }
        }
        
        public static string SwitchToCdcSuccessful {
            get {
                return ResourceManager.GetString("SwitchToCdcSuccessful", resourceCulture);
            }
        }
        
        public static string TrySwitchToCdc {
            get {
                return ResourceManager.GetString("TrySwitchToCdc", resourceCulture);
            }
        }
        
        public static string TryUnlockCdc {
            get {
                return ResourceManager.GetString("TryUnlockCdc", resourceCulture);
            }
        }
        
        public static string UnlockCdcFailed {
            get {
                return ResourceManager.GetString("UnlockCdcFailed", resourceCulture);
            }
        }
        
        public static string UnlockCdcSuccessful {
            get {
                return ResourceManager.GetString("UnlockCdcSuccessful", resourceCulture);
            }
        }
        
        public static string UnplugAndRemoveDevice {
            get {
                return ResourceManager.GetString("UnplugAndRemoveDevice", resourceCulture);
            }
        }
        
        public static string Update {
            get {
                return ResourceManager.GetString("Update", resourceCulture);
            }
        }
        
        public static string UpdateCategory {
            get {
                return ResourceManager.GetString("UpdateCategory", resourceCulture);
            }
        }
        
        public static string UpdateConfirmationRequired {
            get {
                return ResourceManager.GetString("UpdateConfirmationRequired", resourceCulture);
            }
        }
        
        public static string UpdateDoNotRemoveDeviceMessage {
            get {
                return ResourceManager.GetString("UpdateDoNotRemoveDeviceMessage", resourceCulture);
            }
        }
        
        public static string UpdateFailed {
            get {
                return ResourceManager.GetString("UpdateFailed", resourceCulture);
            }
        }
        
        public static string UpdateHasToChangeIntoCdcMessage {
            get {
                return ResourceManager.GetString("UpdateHasToChangeIntoCdcMessage", resourceCulture);
            }
        }
        
        public static string UpdateJobStartup {
            get {
                return ResourceManager.GetString("UpdateJobStartup", resourceCulture);
            }
        }
        
        public static string UpdaterErrorDownloadFailed {
            get {
                return ResourceManager.GetString("UpdaterErrorDownloadFailed", resourceCulture);
            }
        }
        
        public static string UpdaterErrorFileNotFound {
            get {
                return ResourceManager.GetString("UpdaterErrorFileNotFound", resourceCulture);
            }
        }
        
        public static string UpdaterErrorFolderNotCreated {
            get {
                return ResourceManager.GetString("UpdaterErrorFolderNotCreated", resourceCulture);
            }
        }
        
        public static string UpdaterErrorGetRegisterFailed {
            get {
                return ResourceManager.GetString("UpdaterErrorGetRegisterFailed", resourceCulture);
            }
        }
        
        public static string UpdaterErrorInternalDeviceUpdateRoutineFailed {
            get {
                return ResourceManager.GetString("UpdaterErrorInternalDeviceUpdateRoutineFailed", resourceCulture);
            }
        }
        
        public static string UpdaterErrorIsBusy {
            get {
                return ResourceManager.GetString("UpdaterErrorIsBusy", resourceCulture);
            }
        }
        
        public static string UpdaterErrorMissingDeviceInformation {
            get {
                return ResourceManager.GetString("UpdaterErrorMissingDeviceInformation", resourceCulture);
            }
        }
        
        public static string UpdaterErrorMissingDriveLetter {
            get {
                return ResourceManager.GetString("UpdaterErrorMissingDriveLetter", resourceCulture);
            }
        }
        
        public static string UpdaterErrorNotSpecified {
            get {
                return ResourceManager.GetString("UpdaterErrorNotSpecified", resourceCulture);
            }
        }
        
        public static string UpdaterErrorRebootFailed {
            get {
                return ResourceManager.GetString("UpdaterErrorRebootFailed", resourceCulture);
            }
        }
        
        public static string UpdaterErrorSetRegisterFailed {
            get {
                return ResourceManager.GetString("UpdaterErrorSetRegisterFailed", resourceCulture);
            }
        }
        
        public static string UpdaterErrorUnzipFailed {
            get {
                return ResourceManager.GetString("UpdaterErrorUnzipFailed", resourceCulture);
            }
        }
        
        public static string UpdateSuccessful {
            get {
                return ResourceManager.GetString("UpdateSuccessful", resourceCulture);
            }
        }
        
        public static string Updating {
            get {
                return ResourceManager.GetString("Updating", resourceCulture);
            }
        }
        
        public static string Yes {
            get {
                return ResourceManager.GetString("Yes", resourceCulture);
            }
        }
    }
}
