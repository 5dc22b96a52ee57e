/*
 * Collects device identity from the reply lines to the ATI query. Each line is matched against a
 * name prefix, a serial number, a firmware version and a build number, and the parts found are
 * stored on Result. DataReceived turns true once name, serial number and firmware version are all
 * non-empty; the build is optional.
 */
using DeviceInterfaces.Core.CommandInterfaces.AT;
using System.Text.RegularExpressions;

namespace DeviceInterfaces.RfidReader.Requests.AT
{
	public class GetDeviceInformationRequest : ATRequest<GetDeviceInformationRequestResult>
	{
		private string lastLine = null;

		private readonly Regex nameRegex = new Regex(@"^GALNEREL GmbH", RegexOptions.Compiled);
		private readonly Regex serialNumberRegex = new Regex(@"S/N [0-9]+", RegexOptions.Compiled);
		private readonly Regex firmwareVersionRegex = new Regex(@"FW [0-9]+(\.[0-9]+)?", RegexOptions.Compiled);
		private readonly Regex firmwareBuildRegex = new Regex(@"Build [0-9]+", RegexOptions.Compiled);

		public GetDeviceInformationRequest() : base(new GetDeviceInformationRequestResult())
		{
			ExpectsData = true;
			DataToSend = EncodeDataToSend("ATI\r");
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

				// A line starting with the fixed name prefix is taken whole as the name, and it is
				// not checked for the other fields.
				Match match = nameRegex.Match(line);
				if (match.Success)
				{
					Result.Name = line;
					CheckRequiredData();
					lastLine = line;
					return;
				}

				match = serialNumberRegex.Match(line);
				if (match.Success)
				{
					Result.SerialNumber = match.Value.Substring(4);
				}

				match = firmwareVersionRegex.Match(line);
				if (match.Success)
				{
					Result.FirmwareVersion = match.Value.Substring(3);
					// When no name line has been seen, the line before the firmware version line
					// is used as the name.
					if (Result.Name == null && lastLine != null)
					{
						Result.Name = lastLine;
					}
				}

				match = firmwareBuildRegex.Match(line);
				if (match.Success)
				{
					Result.FirmwareBuild = match.Value.Substring(6);
				}

				CheckRequiredData();
				lastLine = line;
			}
		}

		private void CheckRequiredData()
		{
			DataReceived = !string.IsNullOrEmpty(Result.Name) && !string.IsNullOrEmpty(Result.SerialNumber) && !string.IsNullOrEmpty(Result.FirmwareVersion);
		}
	}
}
