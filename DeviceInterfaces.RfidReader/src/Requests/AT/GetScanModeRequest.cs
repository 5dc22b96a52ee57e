/*
 * Queries the current scan mode and turns the reply's comma-separated flag names into a
 * ScanModeFlags value. DataReceived is set once a SCAN line, with or without a leading plus, is
 * parsed.
 */
using DeviceInterfaces.Core.CommandInterfaces.AT;
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace DeviceInterfaces.RfidReader.Requests.AT
{
	public class GetScanModeRequest : ATRequest<GetScanModeRequestResult>
	{
		private readonly Regex scanModeRegex = new Regex(@"^\+?SCAN=", RegexOptions.Compiled);

		public GetScanModeRequest() : base(new GetScanModeRequestResult())
		{
			DataToSend = EncodeDataToSend("AT+SCAN?\r");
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

				Match match = scanModeRegex.Match(line);
				if (match.Success)
				{
					Result.Flags = Defines.ScanModeFlags.None;
					line = line.Substring(line.IndexOf('=') + 1);
					string[] flags = line.Split(',').Select(o => o.Trim().ToUpper()).ToArray();
					foreach (string flag in flags)
					{
						// Tokens are trimmed and upper-cased first. IsDefined compares names
						// case-sensitively, so only members named in upper case can match, and
						// unknown tokens are skipped.
						if (Enum.IsDefined(typeof(Defines.ScanModeFlags), flag))
						{
							Result.Flags |= (Defines.ScanModeFlags)Enum.Parse(typeof(Defines.ScanModeFlags), flag);
						}
					}

					DataReceived = true;
				}
			}
		}
	}
}
