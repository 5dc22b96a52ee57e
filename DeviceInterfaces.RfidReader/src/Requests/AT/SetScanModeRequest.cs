/*
 * Sets the scan mode by sending the flags' ToString text after "AT+SCAN="; None sends an empty
 * value.
 */
using DeviceInterfaces.Core.CommandInterfaces.AT;

namespace DeviceInterfaces.RfidReader.Requests.AT
{
	public class SetScanModeRequest : ATRequest<SetScanModeRequestResult>
	{
		public SetScanModeRequest(Defines.ScanModeFlags flags) : base(new SetScanModeRequestResult(flags))
		{
			DataToSend = EncodeDataToSend("AT+SCAN=" + (flags != Defines.ScanModeFlags.None ? flags.ToString() : "") + CommandEnd);
		}
	}
}
