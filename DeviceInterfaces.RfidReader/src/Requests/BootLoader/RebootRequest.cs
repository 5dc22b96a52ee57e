/*
 * Sends the boot loader reboot command with no parameters. No answer is expected, so ParsePacket
 * ignores every packet and the request never calls WrapUp.
 */
using DeviceInterfaces.Core.CommandInterfaces.BootLoader;
using System;
using System.Collections.Generic;

namespace DeviceInterfaces.RfidReader.Requests.BootLoader
{
	public class RebootRequest : BootLoaderRequest<Core.CommandInterfaces.RequestResult>
	{
		private const byte COMMAND_BYTE = 0x07;

		public RebootRequest() : base(new Core.CommandInterfaces.RequestResult())
		{
			ExpectsAnswer = false;
			DataToSend = CreateCommandBuffer(COMMAND_BYTE, Array.Empty<byte>());
		}

		protected override void ParsePacket(System.Collections.Generic.IEnumerable<byte> packet)
		{
			// Nothing to do here.
		}
	}
}
