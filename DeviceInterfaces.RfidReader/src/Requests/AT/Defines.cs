using System;

namespace DeviceInterfaces.RfidReader.Requests.AT
{
	public static class Defines
	{
		/// <summary>
		/// Scan mode flags as the reader names them in "AT+SCAN=".
		/// </summary>
		[Flags]
		public enum ScanModeFlags
		{
			None = 0,
			OFF = 1
		}
	}
}
