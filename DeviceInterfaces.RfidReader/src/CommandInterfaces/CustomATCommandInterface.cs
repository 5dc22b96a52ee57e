using DeviceInterfaces.Core.CommandInterfaces.AT;
using DeviceInterfaces.Core.CommunicationInterfaces;

namespace DeviceInterfaces.RfidReader.CommandInterfaces
{
    /// <summary>
    /// AT command interface of an RFID reader; its answer lines end in "\r\n", which the base
    /// line parser already splits.
    /// </summary>
    public class CustomATCommandInterface : ATCommandInterface
    {
        public CustomATCommandInterface(ICommunicationInterface communicationInterface, int requestTimeout)
            : base(communicationInterface, requestTimeout)
        {
        }
    }
}
