/*
 * Holds six firmware list services: a reader, a Bluetooth and an SMD module list for each of two
 * OEMs. They share one URL and encryption key; each OEM has its own authentication string. A
 * single shared instance refreshes all six one after another and exposes flags that views can bind
 * to while the refresh runs. GetFirmwareManagementService returns the service object that matches
 * a reader type and OEM, and this is the same object the refresh updates.
 */
using CoreResources.MVVM;
using DeviceUpdaterLibrary;
using System.Threading.Tasks;

namespace DeviceUpdater.Services
{
    /// <summary>
    /// The <see cref="GlobalFirmwareManagementService"/> class is used as a "global gateway" to access the firmware lists in a specific order.
    /// That way only one refresh task is done at a time and all lists are refreshed.
    /// </summary>
    public class GlobalFirmwareManagementService : BindableBase
    {
        #region Fields

        /// <summary>
        /// Created on first use by Instance; nothing else assigns it.
        /// </summary>
        private static GlobalFirmwareManagementService instance;

        /// <summary>
        /// Each service gets the web service URL, an authentication string, an encryption key and
        /// the name of its firmware list. The three services for one OEM share an authentication
        /// string.
        /// </summary>
        private readonly FirmwareManagementService defaultFirmwareManagementServiceGalnerel = new FirmwareManagementService("https://download.vendor.example/firmware.php",
            "YOUR_WEBSERVICE_AUTHENTICATION_1", "YOUR_WEBSERVICE_ENCRYPTION_KEY", "Reader-Firmware");
        private readonly FirmwareManagementService bluetoothFirmwareManagementServiceGalnerel = new FirmwareManagementService("https://download.vendor.example/firmware.php",
            "YOUR_WEBSERVICE_AUTHENTICATION_1", "YOUR_WEBSERVICE_ENCRYPTION_KEY", "BTR-Firmware");
        private readonly FirmwareManagementService smdModuleFirmwareManagementServiceGalnerel = new FirmwareManagementService("https://download.vendor.example/firmware.php",
            "YOUR_WEBSERVICE_AUTHENTICATION_1", "YOUR_WEBSERVICE_ENCRYPTION_KEY", "SMD-Module-Firmware");

        private readonly FirmwareManagementService defaultFirmwareManagementServiceSyletra = new FirmwareManagementService("https://download.vendor.example/firmware.php",
            "YOUR_WEBSERVICE_AUTHENTICATION_2", "YOUR_WEBSERVICE_ENCRYPTION_KEY", "Reader-Firmware");
        private readonly FirmwareManagementService bluetoothFirmwareManagementServiceSyletra = new FirmwareManagementService("https://download.vendor.example/firmware.php",
            "YOUR_WEBSERVICE_AUTHENTICATION_2", "YOUR_WEBSERVICE_ENCRYPTION_KEY", "BTR-Firmware");
        private readonly FirmwareManagementService smdModuleFirmwareManagementServiceSyletra = new FirmwareManagementService("https://download.vendor.example/firmware.php",
            "YOUR_WEBSERVICE_AUTHENTICATION_2", "YOUR_WEBSERVICE_ENCRYPTION_KEY", "SMD-Module-Firmware");

        private bool isRefreshingList;
        /// <summary>
        /// Starts true so the first RefreshFirmwareListAsync call can run.
        /// </summary>
        private bool canRefreshLists = true;
        private bool canDownload = true;

        #endregion

        #region Singleton

        /// <summary>
        /// Private, so Instance is the only way to get an object.
        /// </summary>
        private GlobalFirmwareManagementService()
        {
        }

        public static GlobalFirmwareManagementService Instance
        {
            get
            {
                // The first access creates the object, and every later access returns that same
                // object.
                if (instance == null)
                {
                    instance = new GlobalFirmwareManagementService();
                }

                return instance;
            }
        }

        #endregion

        #region Public properties

        public bool CanRefreshLists
        {
            get
            {
                return canRefreshLists;
            }
            private set
            {
                SetProperty(ref canRefreshLists, value);
            }
        }

        public bool CanDownload
        {
            get
            {
                return canDownload;
            }
            private set
            {
                SetProperty(ref canDownload, value);
            }
        }

        public bool IsRefreshingList
        {
            get
            {
                return isRefreshingList;
            }
            private set
            {
                SetProperty(ref isRefreshingList, value);
            }
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Call this function to safely refresh all available firmware information in a specific order.
        /// </summary>
        public async Task<bool> RefreshFirmwareListAsync()
        {
            // A call made while a refresh is running returns false at once and does not wait for
            // that refresh.
            if (!CanRefreshLists)
            {
                return false;
            }

            // Both flags change before the first await, so a call that arrives during the refresh
            // sees CanRefreshLists as false.
            CanRefreshLists = false;
            IsRefreshingList = true;

            try
            {
                // Each refresh is awaited before the next one starts, so the six requests run
                // strictly in this order and never overlap.
                Task<DeviceUpdaterLibrary.Models.RefreshFirmwareCollectionResult> refreshDefaultListGalnerel = defaultFirmwareManagementServiceGalnerel.RefreshFirmwareCollection();
                await refreshDefaultListGalnerel;

                Task<DeviceUpdaterLibrary.Models.RefreshFirmwareCollectionResult> refreshBluetoothListGalnerel = bluetoothFirmwareManagementServiceGalnerel.RefreshFirmwareCollection();
                await refreshBluetoothListGalnerel;

                Task<DeviceUpdaterLibrary.Models.RefreshFirmwareCollectionResult> refreshSmdModuleListGalnerel = smdModuleFirmwareManagementServiceGalnerel.RefreshFirmwareCollection();
                await refreshSmdModuleListGalnerel;

                Task<DeviceUpdaterLibrary.Models.RefreshFirmwareCollectionResult> refreshDefaultListSyletra = defaultFirmwareManagementServiceSyletra.RefreshFirmwareCollection();
                await refreshDefaultListSyletra;

                Task<DeviceUpdaterLibrary.Models.RefreshFirmwareCollectionResult> refreshBluetoothListSyletra = bluetoothFirmwareManagementServiceSyletra.RefreshFirmwareCollection();
                await refreshBluetoothListSyletra;

                Task<DeviceUpdaterLibrary.Models.RefreshFirmwareCollectionResult> refreshSmdModuleListSyletra = smdModuleFirmwareManagementServiceSyletra.RefreshFirmwareCollection();
                await refreshSmdModuleListSyletra;

                // Reading Result does not block here, because every task has already completed.
                // The method returns true only if all six refreshes succeeded. If a refresh
                // throws, the exception propagates and the finally block still restores the flags.
                return refreshDefaultListGalnerel.Result.Success && refreshBluetoothListGalnerel.Result.Success && refreshSmdModuleListGalnerel.Result.Success &&
                    refreshDefaultListSyletra.Result.Success && refreshBluetoothListSyletra.Result.Success && refreshSmdModuleListSyletra.Result.Success;
            }
            finally
            {
                CanRefreshLists = true;
                IsRefreshingList = false;
            }
        }

        /// <summary>
        /// A null reader type returns null. Both Bluetooth types map to the Bluetooth list and both
        /// SMD HF module types map to the SMD module list; every other type uses the default reader
        /// list. In each branch, an Oem value other than the two listed gets the service of the
        /// first case. For example, SmdHfModule2 with the second OEM returns the SMD module service
        /// built with the second authentication string.
        /// </summary>
        public DeviceUpdaterLibrary.Interfaces.IFirmwareManagementService GetFirmwareManagementService(Defines.RfidReaderType? rfidReaderType, Defines.Oem oem)
        {
            if (rfidReaderType == null)
            {
                return null;
            }

            if (rfidReaderType.Value == Defines.RfidReaderType.Bluetooth || rfidReaderType.Value == Defines.RfidReaderType.BluetoothCableProgrammer)
            {
                switch (oem)
                {
                    case Defines.Oem.Galnerel:
                        return bluetoothFirmwareManagementServiceGalnerel;
                    case Defines.Oem.Syletra:
                        return bluetoothFirmwareManagementServiceSyletra;
                    default:
                        return bluetoothFirmwareManagementServiceGalnerel;
                }
            }
            else if (rfidReaderType.Value == Defines.RfidReaderType.SmdHfModule || rfidReaderType.Value == Defines.RfidReaderType.SmdHfModule2)
            {
                switch (oem)
                {
                    case Defines.Oem.Galnerel:
                        return smdModuleFirmwareManagementServiceGalnerel;
                    case Defines.Oem.Syletra:
                        return smdModuleFirmwareManagementServiceSyletra;
                    default:
                        return smdModuleFirmwareManagementServiceGalnerel;
                }
            }

            switch (oem)
            {
                case Defines.Oem.Galnerel:
                    return defaultFirmwareManagementServiceGalnerel;
                case Defines.Oem.Syletra:
                    return defaultFirmwareManagementServiceSyletra;
                default:
                    return defaultFirmwareManagementServiceGalnerel;
            }
        }

        #endregion
    }
}
