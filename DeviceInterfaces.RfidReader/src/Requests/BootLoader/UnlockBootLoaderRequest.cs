/*
 * Unlocks the boot loader with a parameterless command. Only a six-byte reply that echoes the
 * command byte in its second position is considered, and success means its last byte is 0x55.
 * Other packets are ignored, which leaves the request open.
 */
using DeviceInterfaces.Core.CommandInterfaces.BootLoader;
using System;
using System.Linq;

namespace DeviceInterfaces.RfidReader.Requests.BootLoader
{
	public class UnlockBootLoaderRequest : BootLoaderRequest<Core.CommandInterfaces.RequestResult>
	{
		private const byte COMMAND_BYTE = 0xAA;

		public UnlockBootLoaderRequest() : base(new Core.CommandInterfaces.RequestResult())
		{
			DataToSend = CreateCommandBuffer(COMMAND_BYTE, Array.Empty<byte>());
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

				WrapUp(packet.ElementAt(5) == 0x55);
			}
		}
	}
}
