/*
 * View model contract exposing whether an update is running, with change notification.
 */
using System.ComponentModel;

namespace DeviceUpdater.Interfaces
{
    public interface IDeviceViewModel : INotifyPropertyChanged
    {
        bool IsUpdating { get; }
    }
}
