/*
 * Frame byte that opens and closes every bootloader packet header.
 */
namespace DeviceInterfaces.Core.CommandInterfaces.BootLoader
{
    public static class Defines
    {
        public const byte HeaderStartStop = 0x55;
    }
}
