/*
 * Holds shared constants and error codes: timeouts in milliseconds, vendor and product identifier
 * strings, a retry count for creating temporary folders, and the UpdaterError values that say why
 * an update step stopped.
 */
namespace DeviceUpdaterLibrary
{
    public static class Defines
    {
        internal const int DEFAULT_PROCESS_TIMEOUT_MS = 30000;
        internal const uint DEFAULT_REBOOT_TIMEOUT_MS = 1000;
        public const string REGISTER_PASSWORD = "dontincludeitintag2image";
        internal static string PNPDEVICE_VENDOR_ID = "KTS_GMBH";
        internal static string PNPDEVICE_PROD_ID = "BT_RFID_READER";
        /// <summary>
        /// If this is given as the retries argument of IOService.GetTemporaryDirectory, it allows
        /// up to eleven attempts, because that loop makes one attempt plus one per retry.
        /// </summary>
        internal static ushort CREATE_TEMP_FOLDER_RETRIES = 10;

        public enum UpdaterError
        {
            /// <summary>
            /// None is the first member, so it is also the enum's default value, 0.
            /// </summary>
            None,
            UpdaterIsBusy,
            NotSpecified,
            DownloadFailed,
            FolderNotCreated,
            UnzipFailed,
            FileNotFound,
            MissingDeviceInformation,
            MissingDriveLetter,
            RebootFailed,
            GetRegisterFailed,
            SetRegisterFailed,
            InternalDeviceUpdateRoutineFailed
        }
    }
}
