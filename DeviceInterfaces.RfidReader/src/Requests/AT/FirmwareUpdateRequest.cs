/*
 * Builds the AT command that announces a firmware upload of the given byte count; no reply is
 * expected from the device.
 */
using DeviceInterfaces.Core.CommandInterfaces.AT;
namespace DeviceInterfaces.RfidReader.Requests.AT
{
	public class FirmwareUpdateRequest : ATRequest<Core.CommandInterfaces.RequestResult>
	{
		public FirmwareUpdateRequest(int firmwareSize) : base(new Core.CommandInterfaces.RequestResult())
		{
			ExpectsAnswer = false;
			DataToSend = EncodeDataToSend("AT+flash-update!" + firmwareSize + CommandEnd);
		}
	}
}
