/*
 * Reads one configuration register over AT. The constructor sends a query for the register index,
 * and ParseLine scans the reply lines for that register's value, ignoring lines for other
 * registers.
 */
using DeviceInterfaces.Core.CommandInterfaces.AT;
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace DeviceInterfaces.RfidReader.Requests.AT
{
	public class GetConfigurationRegisterRequest : ATRequest<GetConfigurationRegisterRequestResult>
	{
		private readonly Regex registerValueRegex = new Regex(@"\+CONFIG \d+:[0-9abcdefABCDEF]{2}", RegexOptions.Compiled);

		public GetConfigurationRegisterRequest(byte registerIndex) : base(new GetConfigurationRegisterRequestResult(registerIndex))
		{
			ExpectsData = true;
			DataToSend = EncodeDataToSend(string.Format(CultureInfo.InvariantCulture, "AT+Config,{0:d}?{1}", registerIndex, CommandEnd));
		}

		protected override void ParseLine(string line)
		{
			lock (internalLock)
			{
				if (string.IsNullOrEmpty(line))
				{
					return;
				}

				base.ParseLine(line);

				if (IsHandled)
				{
					return;
				}

				Match match = registerValueRegex.Match(line);
				if (match.Success)
				{
					// "+CONFIG " is 8 characters, so the index is the decimal text up to the colon
					// and the value is the two hex digits after it. For example, "+CONFIG 12:A5"
					// gives index 12 and value 165. An index above 255 makes Convert.ToByte throw
					// OverflowException.
					byte registerIndex = Convert.ToByte(match.Value.Substring(8, match.Value.IndexOf(':') - 8), CultureInfo.InvariantCulture);
					byte registerValue = Convert.ToByte(match.Value.Substring(match.Value.IndexOf(':') + 1, 2), 16);

					if (Result.RegisterIndex != registerIndex)
					{
						return;
					}

					Result.RegisterValue = registerValue;
					DataReceived = true;
				}
			}
		}
	}
}
