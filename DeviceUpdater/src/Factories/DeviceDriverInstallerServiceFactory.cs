/*
 * Picks one of two driver installer services from the reader type and returns it. Each service is
 * created on first request and stored in a static field. Later calls for the same kind of reader
 * get that same object back for the rest of the process. The two services get the same endpoint
 * and key. They differ only in the fourth constructor argument.
 */
using DeviceUpdater.Interfaces;
using DeviceUpdater.Services;
using static Defines;

namespace DeviceUpdater.Factories
{
    public static class DeviceDriverInstallerServiceFactory
    {
        #region Private members

        /// <summary>
        /// Both fields stay null until their property getter first runs. After that they hold the
        /// one instance shared by every caller.
        /// </summary>
        private static IDeviceDriverInstallerService rfidReaderDriverInstallerService;
        private static IDeviceDriverInstallerService bluetoothReaderDriverInstallerService;

        #endregion

        #region Public members

        /// <summary>
        ///     Creates an instance of an <see cref="IDeviceDriverInstallerService"/> for the specified rfid reader type.
        /// </summary>
        /// <param name="readerType">The rfid reader type to create the driver installer for.</param>
        /// <returns>An instance of an <see cref="IDeviceDriverInstallerService"/>.</returns>
        public static IDeviceDriverInstallerService CreateInstallerService(RfidReaderType readerType)
        {
            // Bluetooth and BluetoothCableProgrammer share the Bluetooth installer. Any other
            // value, including an undefined enum value, falls through to the general reader
            // installer.
            if (readerType == RfidReaderType.Bluetooth || readerType == RfidReaderType.BluetoothCableProgrammer)
            {
                return BluetoothReaderDriverInstallerService;
            }

            return RfidReaderDriverInstallerService;
        }

        #endregion

        #region Private properties

        private static IDeviceDriverInstallerService RfidReaderDriverInstallerService
        {
            get
            {
                // The null check makes creation lazy. The first call builds the service, and every
                // later call returns the stored instance without constructing a new one.
                if (rfidReaderDriverInstallerService == null)
                {
                    rfidReaderDriverInstallerService = new DeviceDriverInstallerService(@"https://download.example/deviceDriver.php",
                                                                                        @"YOUR_DRIVER_SERVICE_KEY",
                                                                                        "20DB",
                                                                                        "0012");
                }

                return rfidReaderDriverInstallerService;
            }
        }

        private static IDeviceDriverInstallerService BluetoothReaderDriverInstallerService
        {
            get
            {
                if (bluetoothReaderDriverInstallerService == null)
                {
                    // The arguments match the general installer's except the last one, "03E9"
                    // instead of "0012". That value is what separates the two installers.
                    bluetoothReaderDriverInstallerService = new DeviceDriverInstallerService(@"https://download.example/deviceDriver.php",
                                                                                             @"YOUR_DRIVER_SERVICE_KEY",
                                                                                             "20DB",
                                                                                             "03E9");
                }

                return bluetoothReaderDriverInstallerService;
            }
        }

        #endregion
    }
}
