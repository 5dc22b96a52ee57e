/*
 * Records the arguments of a flash write, keeping a reference to the caller's buffer rather than a
 * copy. ParsePacket compares the reply against Size to decide success.
 */
using System;
using System.Collections.Generic;
using DeviceInterfaces.Core.CommandInterfaces;

namespace DeviceInterfaces.RfidReader.Requests.BootLoader
{
	public class WriteFlashMemoryRequestResult : RequestResult
	{
		public WriteFlashMemoryRequestResult(IEnumerable<byte> buffer, int offset, byte size, byte position)
		{
			Buffer = buffer;
			Offset = offset;
			Size = size;
			Position = position;
		}

		public IEnumerable<byte> Buffer { get; private set; }
		public int Offset { get; private set; }
		public byte Size { get; private set; }
		public byte Position { get; private set; }
	}
}
