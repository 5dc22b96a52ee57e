/*
 * Result of a driver installation: a success flag plus an error value. Both are set through the
 * constructor.
 */
namespace DeviceUpdater.Models
{
    public class InstallDeviceDriverResult
    {
        #region Constructor

        public InstallDeviceDriverResult(bool success, DeviceDriverInstallError driverInstallError)
        {
            Success = success;
            DriverInstallError = driverInstallError;
        }

        #endregion

        #region Properties

        public bool Success
        {
            get;
            private set;
        }

        

        /// <summary>
        /// Unlike Success, this property has a public setter, so the error can still be replaced
        /// after the result is built.
        /// </summary>
        public DeviceDriverInstallError DriverInstallError
        {
            get;
            set;
        }

        #endregion
    }
}
