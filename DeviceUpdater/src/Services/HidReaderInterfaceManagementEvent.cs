/*
 * Event data that carries one HID reader interface object to handlers; it is set once in the
 * constructor and handlers cannot replace it.
 */
using System;

namespace DeviceUpdater.Services
{
    public class HidReaderInterfaceManagementEvent : EventArgs
    {
        public HidReaderInterfaceManagementEvent(NetFramework.HidReader.HidReaderInterface hidReaderInterface)
        {
            HidReaderInterface = hidReaderInterface;
        }

        public NetFramework.HidReader.HidReaderInterface HidReaderInterface
        {
            get;
            private set;
        }
    }
}
