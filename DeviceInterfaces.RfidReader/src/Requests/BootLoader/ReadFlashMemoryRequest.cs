/*
 * Reads a block of flash through the boot loader by position and size. The reply's payload, from
 * its sixth byte on, is stored in Result.Buffer, or an empty buffer when the reply's third byte is
 * zero.
 */
using DeviceInterfaces.Core.CommandInterfaces.BootLoader;
using System;
using System.Linq;

namespace DeviceInterfaces.RfidReader.Requests.BootLoader
{
	public class ReadFlashMemoryRequest : BootLoaderRequest<ReadFlashMemoryRequestResult>
	{
		private const byte COMMAND_BYTE = 0x04;

		public ReadFlashMemoryRequest(byte position, byte size) : base(new ReadFlashMemoryRequestResult(size, position))
		{
			DataToSend = CreateCommandBuffer(COMMAND_BYTE, new byte[] { position, size });
		}

		protected override void ParsePacket(System.Collections.Generic.IEnumerable<byte> packet)
		{
			lock (internalLock)
			{
				if (IsHandled)
				{
					return;
				}

				if (packet == null || packet.ElementAt(1) != COMMAND_BYTE)
				{
					return;
				}
				else if (packet.ElementAt(2) == 0)
				{
					Result.Buffer = Array.Empty<byte>();
				}
				else
				{
					// Skip and Take are deferred, so Buffer reads the packet sequence each time it
					// is enumerated.
					Result.Buffer = packet.Skip(5).Take(packet.Count() - 5);
				}

				WrapUp(true);
			}
		}
	}
}
