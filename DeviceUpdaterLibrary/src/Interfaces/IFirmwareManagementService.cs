/*
 * Defines an asynchronous firmware catalogue service that refreshes a list of available firmware,
 * exposes a recommended entry and downloads a chosen one, raising property-change notifications.
 */
using System.Collections.ObjectModel;
using DeviceUpdaterLibrary.Models;
using System.ComponentModel;
using System.Threading.Tasks;

namespace DeviceUpdaterLibrary.Interfaces
{
    public interface IFirmwareManagementService : INotifyPropertyChanged
    {
        string Authentication { get; }
        string CustomerID { get; }
        string DeviceClass { get; }
        string RequestUrl { get; }

        /// <summary>
        /// Observable, so bound views are told when items are added or removed.
        /// </summary>
        ObservableCollection<FirmwareInformation> FirmwareCollection { get; }
        FirmwareInformation RecommendedFirmware { get; }

        Task<RefreshFirmwareCollectionResult> RefreshFirmwareCollection();
        Task<FirmwareDownloadResult> DownloadFirmware(FirmwareInformation firmwareInformation);
    }
}
