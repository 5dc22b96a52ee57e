/*
 * Holds the requested position and size and the payload read back. Buffer stays null until a reply
 * is parsed, and it is publicly settable.
 */
using DeviceInterfaces.Core.CommandInterfaces;
using System.Collections.Generic;
namespace DeviceInterfaces.RfidReader.Requests.BootLoader
{
	public class ReadFlashMemoryRequestResult : RequestResult
	{
		public ReadFlashMemoryRequestResult(byte size, byte position)
		{
			Buffer = null;
			Size = size;
			Position = position;
		}

		public IEnumerable<byte> Buffer { get; set; }
		public byte Size { get; private set; }
		public byte Position { get; private set; }
	}
}
