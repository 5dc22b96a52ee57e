/*
 * Keeps the timeout that was passed to the AT reboot command.
 */
using DeviceInterfaces.Core.CommandInterfaces;
namespace DeviceInterfaces.RfidReader.Requests.AT
{
	public class RebootRequestResult : RequestResult
	{
		public RebootRequestResult(uint timeout)
		{
			Timeout = timeout;
		}

		public uint Timeout { get; private set; }
	}
}
