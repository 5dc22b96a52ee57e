/*
 * Sends the boot loader execute-write command for an address. Only a six-byte reply that echoes
 * the command byte is taken, and a last byte of 0x01 means success.
 */
using DeviceInterfaces.Core.CommandInterfaces.BootLoader;
using System;
using System.Linq;

namespace DeviceInterfaces.RfidReader.Requests.BootLoader
{
	public class ExecuteWriteRequest : BootLoaderRequest<ExecuteWriteRequestResult>
	{
		private const byte COMMAND_BYTE = 0x06;

		public ExecuteWriteRequest(int address) : base(new ExecuteWriteRequestResult(address))
		{
			// Address 0x100 becomes 0x8100, which is sent as 00 81 00 00 on a little-endian host.
			byte[] addressBytes = BitConverter.GetBytes(0x8000 + (uint)address);
			DataToSend = CreateCommandBuffer(COMMAND_BYTE, addressBytes);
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

				WrapUp(packet.ElementAt(5) == 0x01);
			}
		}
	}
}
