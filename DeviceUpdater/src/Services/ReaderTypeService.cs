/*
 * Works out a reader type from a device name and a type byte, and turns a reader type into a
 * display name.
 */
namespace DeviceUpdater.Services
{
    public static class ReaderTypeService
    {
        /// <summary>
        /// A name containing "Bluetooth" (case-sensitive) wins over the type code, so "Reader
        /// Bluetooth" with code 5 gives Bluetooth. Otherwise the byte is cast directly to the enum,
        /// so a code with no named member still gives a value.
        /// </summary>
        public static Defines.RfidReaderType? GetReaderType(string deviceName, byte? readerTypeCode)
        {
            if (!string.IsNullOrEmpty(deviceName) && deviceName.Contains("Bluetooth"))
            {
                return Defines.RfidReaderType.Bluetooth;
            }

            if (readerTypeCode == null)
            {
                return null;
            }
            else
            {
                return (Defines.RfidReaderType)readerTypeCode.GetValueOrDefault();
            }
        }

        /// <summary>
        /// A null type, or one with no entry in the table, falls back to the Undefined entry's
        /// name. An empty string comes back only when that entry is missing too.
        /// </summary>
        public static string GetReaderTypeName(Defines.RfidReaderType? readerType)
        {
            if (readerType == null)
            {
                readerType = Defines.RfidReaderType.Undefined;
            }

            if (Defines.HumanReadableRfidReaderTypes.TryGetValue((byte)readerType, out var readerTypeName))
            {
                return readerTypeName;
            }

            readerType = Defines.RfidReaderType.Undefined;
            if (Defines.HumanReadableRfidReaderTypes.TryGetValue((byte)readerType, out readerTypeName))
            {
                return readerTypeName;
            }

            return "";
        }
    }
}
