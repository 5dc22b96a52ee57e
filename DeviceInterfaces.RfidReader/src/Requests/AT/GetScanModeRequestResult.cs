/*
 * Holds the scan mode flags that GetScanModeRequest parses from the device's SCAN reply.
 */
using DeviceInterfaces.Core.CommandInterfaces;
namespace DeviceInterfaces.RfidReader.Requests.AT
{
	public class GetScanModeRequestResult : RequestResult
	{
		public GetScanModeRequestResult()
		{
		}

		public Defines.ScanModeFlags Flags { get; internal set; }
	}
}
