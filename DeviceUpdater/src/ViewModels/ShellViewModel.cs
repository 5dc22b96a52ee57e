/*
 * Asks a remote update service for the latest software version and, if it differs from the running
 * assembly's version, shows a popup offering the new one; any exception is swallowed, so a failed
 * check shows nothing.
 */
using System.Reflection;
using CoreResources.MVVM;
using DeviceUpdater.Models;
using DeviceUpdater.Resources.Localization;
using DeviceUpdater.Services;

namespace DeviceUpdater.ViewModels
{
    /// <summary>
    /// Shell ViewModel
    /// </summary>
    public class ShellViewModel : BindableBase
    {
        #region Public Methods

        /// <summary>
        /// Checks if the current software version is the latest version
        /// </summary>
        // ReSharper disable once AsyncVoidMethod
        public static async void CheckSoftwareVersion()
        {
            try
            {
                SoftwareUpdateService softwareUpdateService = new SoftwareUpdateService();
                SoftwareUpdateCheckResult result = await softwareUpdateService.CheckForSoftwareUpdate(@"https://download.vendor.example/SoftwareUpdate.php");
                // An unsuccessful check ends here without any popup.
                if (!result.Success)
                {
                    return;
                }

                string version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                if (result.Version == version)
                {
                    return;
                }

                // The popup gets the current version, the reported version and the download path.
                PopupService.ShowCustomPopup(StringResources.NewSoftwareVersionTitle, new NewSoftwareVersionViewModel(version, result.Version, result.DownloadPath), null, true);
            }
            catch
            {
                // ignored
            }
        }

        #endregion
    }
}
