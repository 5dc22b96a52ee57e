/*
 * Records the index, value and password sent with a configuration register write. The password may
 * be null, in which case none was appended to the command.
 */
using DeviceInterfaces.Core.CommandInterfaces;

namespace DeviceInterfaces.RfidReader.Requests.AT
{
	public class SetConfigurationRegisterRequestResult : RequestResult
	{
		public SetConfigurationRegisterRequestResult(byte registerIndex, byte registerValue, string password)
		{
			RegisterIndex = registerIndex;
			RegisterValue = registerValue;
			Password = password;
		}

		public byte RegisterIndex { get; private set; }
		public byte RegisterValue { get; private set; }
		public string Password { get; private set; }
	}
}
