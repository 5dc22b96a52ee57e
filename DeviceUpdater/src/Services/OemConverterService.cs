/*
 * Converts a register byte to an OEM, and an OEM to the customer ID string sent to the web
 * services.
 */
namespace DeviceUpdater.Services
{
    public static class OemConverterService
    {
        #region Public methods

        /// <summary>
        /// Only the byte 0x01 gives the OEM in the first case; every other byte, such as 0x00 or
        /// 0xFF, gives the default OEM.
        /// </summary>
        public static Defines.Oem GetOemFromRegisterValue(byte registerValue)
        {
            switch (registerValue)
            {
                case 0x01:
                    {
                        return Defines.Oem.Syletra;
                    }
                default:
                    {
                        return Defines.Oem.Galnerel;
                    }
            }
        }

        /// <summary>
        /// Returns the same authentication string that GlobalFirmwareManagementService passes for
        /// that OEM; a null or unlisted Oem gives an empty string.
        /// </summary>
        public static string GetCustomerIDFromOem(Defines.Oem? oem)
        {
            if (oem == null)
            {
                return "";
            }

            switch (oem)
            {
                case Defines.Oem.Galnerel:
                    {
                        return "YOUR_WEBSERVICE_AUTHENTICATION_1";
                    }
                case Defines.Oem.Syletra:
                    {
                        return "YOUR_WEBSERVICE_AUTHENTICATION_2";
                    }
            }

            return "";
        }

        #endregion
    }
}
