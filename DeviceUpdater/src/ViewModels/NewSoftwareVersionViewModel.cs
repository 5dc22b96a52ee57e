/*
 * Backs a notice that a newer application version exists. It holds the current version, the new
 * version and a download location, plus a command that passes that location to Process.Start. The
 * values are set once in the constructor.
 */
using CoreResources.MVVM;
using System.Diagnostics;
using System.Windows;

namespace DeviceUpdater.ViewModels
{
    public class NewSoftwareVersionViewModel : BindableBase
    {
        private RelayCommand navigateToDownloadCommand;

        #region Constructor
        /// <summary>
        /// Chains to the main constructor with fixed placeholder values for use without real
        /// version data.
        /// </summary>
        public NewSoftwareVersionViewModel() : this("x.x.x.x", "y.y.y.y", "http://www.google.de")
        {
        }

        public NewSoftwareVersionViewModel(string currentVersion, string newVersion, string downloadPath)
        {
            CurrentVersion = currentVersion;
            NewVersion = newVersion;
            DownloadPath = downloadPath;
        }
        #endregion

        #region Properties
        public string CurrentVersion { get; private set; }
        public string NewVersion { get; private set; }
        public string DownloadPath { get; private set; }
        #endregion

        #region Commands
        public RelayCommand NavigateToDownloadCommand
        {
            get
            {
                if(navigateToDownloadCommand == null)
                {
                    navigateToDownloadCommand = new RelayCommand(o =>
                    {
                        // DownloadPath becomes the file name of a new process. Whether a URL opens
                        // in a browser depends on UseShellExecute, which this ProcessStartInfo
                        // leaves at its runtime default.
                        Process.Start(new ProcessStartInfo(DownloadPath));
                    });
                }
                return navigateToDownloadCommand;
            }
        }
        #endregion
    }
}
