/*
 * Event data that carries one RFID reader interface object to handlers; it is set in the
 * constructor and handlers cannot replace it.
 */
using System;

namespace DeviceUpdater.Services
{
    public class RfidReaderInterfaceManagementEvent : EventArgs
    {
        public RfidReaderInterfaceManagementEvent(DeviceInterfaces.RfidReader.RfidReaderInterface rfidReaderInterface)
        {
            RfidReaderInterface = rfidReaderInterface;
        }

        public DeviceInterfaces.RfidReader.RfidReaderInterface RfidReaderInterface
        {
            get;
            private set;
        }
    }
}
