/*
 * Contract for a service that finds, installs and uninstalls a device driver. It raises property
 * changes so a view can follow its installed and installing flags.
 */
using System.ComponentModel;
using System.Threading.Tasks;
using DeviceUpdater.Models;

namespace DeviceUpdater.Interfaces
{
    public interface IDeviceDriverInstallerService : INotifyPropertyChanged
    {
        bool DriverIsInstalled { get; }
        bool IsInstalling { get; }
        bool SearchForDeviceDriver();
        /// <summary>
        /// The result type carries the outcome of the asynchronous install.
        /// </summary>
        Task<InstallDeviceDriverResult> InstallDriverAsync();
        bool UninstallDriver();
    }
}
