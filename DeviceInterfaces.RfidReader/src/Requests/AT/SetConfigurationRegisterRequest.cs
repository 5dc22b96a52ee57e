/*
 * Writes one configuration register: the index goes out in decimal, the value as two hex digits,
 * and an optional password after a comma. For example, index 3 and value 10 without a password
 * send "AT+Config,3=0A" plus CommandEnd.
 */
using DeviceInterfaces.Core.CommandInterfaces.AT;
using System.Globalization;

namespace DeviceInterfaces.RfidReader.Requests.AT
{
	public class SetConfigurationRegisterRequest : ATRequest<SetConfigurationRegisterRequestResult>
	{
		public SetConfigurationRegisterRequest(byte registerIndex, byte registerValue, string password = null) : base(new SetConfigurationRegisterRequestResult(registerIndex, registerValue, password))
		{
			DataToSend = EncodeDataToSend(string.Format(CultureInfo.InvariantCulture, "AT+Config,{0:d}={1:X2}{2}{3}", registerIndex, registerValue, string.IsNullOrEmpty(password) ? "" : "," + password, CommandEnd));
		}
	}
}
