/*
 * Keeps the scan mode flags that were sent with the set-scan-mode command.
 */
using DeviceInterfaces.Core.CommandInterfaces;
namespace DeviceInterfaces.RfidReader.Requests.AT
{
	public class SetScanModeRequestResult : RequestResult
	{
		public SetScanModeRequestResult(Defines.ScanModeFlags flags)
		{
			Flags = flags;
		}

		public Defines.ScanModeFlags Flags { get; private set; }
	}
}
