/*
 * Single-method contract: parse one received text line, returning a bool.
 */
namespace DeviceInterfaces.Core.CommandInterfaces.AT
{
    public interface IATMessageParser
    {
        bool ParseMessage(string line);
    }
}
