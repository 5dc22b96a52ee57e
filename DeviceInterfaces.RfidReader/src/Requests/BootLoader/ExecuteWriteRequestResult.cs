/*
 * Keeps the address as passed to ExecuteWriteRequest, before the 0x8000 offset is added.
 */
using DeviceInterfaces.Core.CommandInterfaces;
namespace DeviceInterfaces.RfidReader.Requests.BootLoader
{
	public class ExecuteWriteRequestResult : RequestResult
	{
		public ExecuteWriteRequestResult(int address)
		{
			Address = address;
		}

		public int Address { get; private set; }
	}
}
