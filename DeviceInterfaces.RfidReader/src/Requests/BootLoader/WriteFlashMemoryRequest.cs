/*
 * Writes one block of flash through the boot loader. The constructor copies size bytes from the
 * caller's buffer at offset into a command, placed after the position and size bytes. ParsePacket
 * accepts the write when the device's six-byte reply ends with the same size.
 */
using DeviceInterfaces.Core.CommandInterfaces.BootLoader;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DeviceInterfaces.RfidReader.Requests.BootLoader
{
	public class WriteFlashMemoryRequest : BootLoaderRequest<WriteFlashMemoryRequestResult>
	{
		private const byte COMMAND_BYTE = 0x05;

		public WriteFlashMemoryRequest(byte[] buffer, int offset, byte size, byte position) : base(new WriteFlashMemoryRequestResult(buffer, offset, size, position))
		{
			// The buffer must hold at least offset plus size bytes; otherwise construction throws.
			if (buffer == null || buffer.Count() < offset + size)
			{
				throw new System.ArgumentNullException("buffer");
			}

			byte[] data = new byte[2 + size]; // 2 = address & size
			data[0] = position;
			data[1] = size;
			Array.Copy(buffer, offset, data, 2, size);

			DataToSend = CreateCommandBuffer(COMMAND_BYTE, data);
		}

		protected override void ParsePacket(System.Collections.Generic.IEnumerable<byte> packet)
		{
			lock (internalLock)
			{
				if (IsHandled)
				{
					return;
				}

				if (packet == null || packet.Count() != 6 || packet.ElementAt(1) != COMMAND_BYTE)
				{
					return;
				}

				WrapUp(packet.ElementAt(5) == Result.Size);
			}
		}
	}
}
