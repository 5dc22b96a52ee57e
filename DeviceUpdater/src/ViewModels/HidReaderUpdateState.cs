/*
 * HID reader update states, covering a missing driver, its installation and a failed CDC switch.
 */
namespace DeviceUpdater.ViewModels
{
    public enum HidReaderUpdateState
    {
        SelectFirmware,
        MissingDeviceDriver,
        InstallingDeviceDriver,
        SwitchToCdcFailed
    }
}
