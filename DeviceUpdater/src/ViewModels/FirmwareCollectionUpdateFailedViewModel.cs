/*
 * Empty view model passed to the error popup when the firmware refresh fails.
 */
using CoreResources.MVVM;
using DeviceUpdater.Resources.Localization;

namespace DeviceUpdater.ViewModels
{
    public class FirmwareCollectionUpdateFailedViewModel : BindableBase
    {
    }
}
