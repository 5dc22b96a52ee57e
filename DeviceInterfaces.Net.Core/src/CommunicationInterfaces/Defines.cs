namespace DeviceInterfaces.Net.Core.CommunicationInterfaces
{
    /// <summary>
    /// Delays in milliseconds waited after opening and after disposing a port.
    /// </summary>
    public static class Defines
    {
        // Delay for port initialization and cleanup after respective operations
        public const int WaitTimeAfterOpen = 500;
        public const int WaitTimeAfterClose = 1000;
    }
}
