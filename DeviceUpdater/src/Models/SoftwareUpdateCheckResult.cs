/*
 * Immutable outcome of a software update check. It holds a success flag, a version string and a
 * download path, all fixed by the constructor.
 */
namespace DeviceUpdater.Models
{
    public class SoftwareUpdateCheckResult
    {
        #region Constructor

        public SoftwareUpdateCheckResult(bool success, string version, string downloadPath)
        {
            Success = success;
            Version = version;
            DownloadPath = downloadPath;
        }

        #endregion

        #region Properties

        /// <summary>
        /// The private setters mean only this class can change the values. No member here does so
        /// after construction.
        /// </summary>
        public bool Success
        {
            get;
            private set;
        }

        public string Version
        {
            get;
            private set;
        }

        public string DownloadPath
        {
            get;
            private set;
        }

        #endregion
    }
}
