/*
 * Carries the identity strings parsed from the ATI reply. Each stays null until a matching line
 * sets it, and FirmwareBuild may remain null.
 */
using DeviceInterfaces.Core.CommandInterfaces;
namespace DeviceInterfaces.RfidReader.Requests.AT
{
	public class GetDeviceInformationRequestResult : RequestResult
	{
		public GetDeviceInformationRequestResult()
		{
		}

		public string Name { get; internal set; }
		public string SerialNumber { get; internal set; }
		public string FirmwareVersion { get; internal set; }
		public string FirmwareBuild { get; internal set; }
	}
}
