/*
 * Holds one serial port's name, Vid, Pid, caption and availability code, built by
 * SerialCommunicationInterface.GetAvailableComPorts from each WIN32_SerialPort entry.
 */
namespace DeviceInterfaces.Net.Core.CommunicationInterfaces
{
    public class ComPort
    {
        public ComPort(string name, string vid, string pid, string description, int availability)
        {
            Name = name;
            Vid = vid;
            Pid = pid;
            Description = description;
            Availability = availability;
        }

        public string Name { get; private set; }

        /// <summary>
        /// Four hex digits after "VID_" when found; otherwise the whole PNPDeviceID string.
        /// </summary>
        public string Vid { get; private set; }

        /// <summary>
        /// Null when the device ID has no "PID_" match.
        /// </summary>
        public string Pid { get; private set; }

        public string Description { get; private set; }

        public int Availability { get; private set; }
    }
}
