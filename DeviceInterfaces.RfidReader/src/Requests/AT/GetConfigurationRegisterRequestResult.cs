/*
 * Holds the register index asked for, fixed at construction, and the value that ParseLine fills in
 * once a matching reply arrives.
 */
using DeviceInterfaces.Core.CommandInterfaces;

namespace DeviceInterfaces.RfidReader.Requests.AT
{
	public class GetConfigurationRegisterRequestResult : RequestResult
	{
		public GetConfigurationRegisterRequestResult(byte registerIndex)
		{
			RegisterIndex = registerIndex;
		}

		public byte RegisterIndex { get; private set; }
		public byte RegisterValue { get; internal set; }
	}
}
