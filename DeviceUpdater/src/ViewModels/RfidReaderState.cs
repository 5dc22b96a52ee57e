namespace DeviceUpdater.ViewModels
{
    /// <summary>
    /// Member names double as visual state names.
    /// </summary>
    public enum RfidReaderState
    {
        /// <summary>
        /// In this state, the device information from the RFID reader
        /// are fetched.
        /// </summary>
        GetDeviceInformation,
        /// <summary>
        /// The RFID device information are available.
        /// </summary>
        InformationAvailable,
        /// <summary>
        /// The reader is running its boot loader, not its normal firmware.
        /// </summary>
        BootLoaderMode,
        /// <summary>
        /// Can not get device information.
        /// </summary>
        CouldNotGetDeviceInformation
    }
}
