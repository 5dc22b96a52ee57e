// Test controls of the stand-in for Windows' device layer (winstub.c): plug the HID reader in or
// out and read back its state.
using System.Runtime.InteropServices;

namespace Stubs
{
    public static class WindowsDeviceLayer
    {
        [DllImport("libwinstub", EntryPoint = "winstub_plug_in")]
        public static extern void PlugIn(uint serialNumber, byte firmwareMajor, byte firmwareMinor, bool cdcLocked);

        [DllImport("libwinstub", EntryPoint = "winstub_unplug")]
        public static extern void Unplug();

        [DllImport("libwinstub", EntryPoint = "winstub_is_hid")]
        public static extern bool ReaderIsHid();

        [DllImport("libwinstub", EntryPoint = "winstub_resets")]
        public static extern int Resets();

        [DllImport("libwinstub", EntryPoint = "winstub_register")]
        public static extern byte Register(byte index);
    }
}
