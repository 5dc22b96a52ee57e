/*
 * Contract for checking, starting, stopping and naming an operating-system service by its service
 * name.
 */
namespace CoreResources.Interfaces
{
    public interface IWindowsServiceService
    {
        string GetDisplayName(string serviceName);
        bool IsRunning(string serviceName);
        bool ServiceExists(string serviceName);
        bool StartService(string serviceName);
        bool StopService(string serviceName);
    }
}
