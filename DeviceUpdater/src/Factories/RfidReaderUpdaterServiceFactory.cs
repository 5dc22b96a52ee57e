/*
 * Chooses the concrete updater service for a reader interface based on its reader type. Bluetooth
 * types, the two SMD module types and all other types each map to their own updater class. Each
 * call builds a new instance with the same two numeric arguments.
 */
using DeviceInterfaces.RfidReader;
using DeviceUpdaterLibrary.Interfaces;
using static Defines;

namespace DeviceUpdater.Factories
{
    public static class RfidReaderUpdaterServiceFactory
    {
        #region Public functions

        public static IRfidReaderUpdaterService CreateUpdaterService(RfidReaderInterface rfidReaderInterface, RfidReaderType? rfidReaderType)
        {
            // A missing interface or an unknown type yields null instead of an updater, so callers
            // must check the result.
            if (rfidReaderInterface == null || rfidReaderType == null)
            {
                return null;
            }

            if (rfidReaderType.Value == RfidReaderType.Bluetooth || rfidReaderType.Value == RfidReaderType.BluetoothCableProgrammer)
            {
                return  new DeviceUpdaterLibrary.Services.Updater.BtrUpdaterService(rfidReaderInterface, 30000, 1000u);
            }
            else if (rfidReaderType.Value == RfidReaderType.SmdHfModule || rfidReaderType.Value == RfidReaderType.SmdHfModule2)
            {
                return new DeviceUpdaterLibrary.Services.Updater.SmdModuleUpdaterService(rfidReaderInterface, 30000, 1000u);
            }
            else
            {
                // The default branch covers every type not matched above, so new or unexpected
                // reader types get the general updater.
                return new DeviceUpdaterLibrary.Services.Updater.ReaderUpdaterService(rfidReaderInterface, 30000, 1000u);
            }
        }

        #endregion
    }
}
