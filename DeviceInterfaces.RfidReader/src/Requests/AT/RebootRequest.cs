/*
 * Sends the ATZ reboot command with the timeout written as a decimal number, so a timeout of 500
 * sends "ATZ500" plus CommandEnd.
 */
using DeviceInterfaces.Core.CommandInterfaces.AT;
using System.Globalization;

namespace DeviceInterfaces.RfidReader.Requests.AT
{
	public class RebootRequest : ATRequest<RebootRequestResult>
	{
		public RebootRequest(uint timeout) : base(new RebootRequestResult(timeout))
		{
			DataToSend = EncodeDataToSend(string.Format(CultureInfo.InvariantCulture, "ATZ{0:d}{1}", timeout, CommandEnd));
		}
	}
}
