namespace DeviceUpdater.ViewModels
{
    #region usings

    using CoreResources.MVVM;
    using Interfaces;
    using Models;
    using Resources.Localization;

    #endregion

    /// <summary>
    ///     The view model which holds the result of the device driver install operation
    /// </summary>
    public class DeviceDriverInstallerResultViewModel : BindableBase
    {
        #region Fields

        /// <summary>
        /// These initial values survive only in the parameterless constructor. That instance
        /// reports Success as true together with FileNotFound. The other constructor overwrites
        /// both fields.
        /// </summary>
        private readonly bool success = true;
        private readonly DeviceDriverInstallError installError = DeviceDriverInstallError.FileNotFound;

        #endregion

        #region Constructors

        /// <summary>
        ///     Constructor
        /// </summary>
        public DeviceDriverInstallerResultViewModel()
        {
        }

        /// <summary>
        ///     Constructor
        /// </summary>
        /// <param name="result">The <see cref="InstallDeviceDriverResult" /> instance.</param>
        public DeviceDriverInstallerResultViewModel(InstallDeviceDriverResult result)
        {
            // result is dereferenced without a check, so it must not be null.
            success = result.Success;
            installError = result.DriverInstallError;
        }

        #endregion

        #region Properties

        /// <summary>
        ///     Gets a value indicating whether the device driver was installed successful.
        /// </summary>
        /// <value><c>true</c> if it was successful; otherwise, <c>false</c>.</value>
        public bool Success => success;

        /// <summary>
        ///     Gets the <see cref="DeviceDriverInstallError" />.
        /// </summary>
        /// <value>The <see cref="DeviceDriverInstallError" />.</value>
        public DeviceDriverInstallError InstallError => installError;

        /// <summary>
        ///     Gets the human readable error.
        /// </summary>
        /// <value>The human readable error.</value>
        public string HumanReadableError => GetHumanReadableMessage(installError);

        #endregion

        #region Methods

        /// <summary>
        ///     Gets the human readable message for the specified driver install error <see cref="DeviceDriverInstallError" />.
        /// </summary>
        /// <param name="error">
        ///     The <see cref="DeviceDriverInstallError" /> which was returned by the device driver installer
        ///     service <see cref="IDeviceDriverInstallerService" />.
        /// </param>
        /// <returns>The human readable message.</returns>
        private string GetHumanReadableMessage(DeviceDriverInstallError error)
        {
            // Any value without a case falls through to an empty string instead of throwing. A new
            // DeviceDriverInstallError needs its own case here to get a message.
            switch (error)
            {
                case DeviceDriverInstallError.CreateTemporaryDirectoryFailed:
                    return StringResources.DriverInstallErrorFolderNotCreated;
                case DeviceDriverInstallError.DownloadFailed:
                    return StringResources.DriverInstallErrorDownloadFailed;
                case DeviceDriverInstallError.FileNotFound:
                    return StringResources.DriverInstallErrorFileNotFound;
                case DeviceDriverInstallError.InstallationFailed:
                    return StringResources.DriverInstallErrorInstallationFailed;
                case DeviceDriverInstallError.IsInstalling:
                    return StringResources.DriverInstallErrorIsBusy;
                case DeviceDriverInstallError.MissingRights:
                    return StringResources.DriverInstallErrorMissingRights;
                case DeviceDriverInstallError.ParseError:
                    return StringResources.DriverInstallErrorParseError;
                case DeviceDriverInstallError.UnzipFailed:
                    return StringResources.DriverInstallErrorUnzipFailed;
                case DeviceDriverInstallError.WrongHash:
                    return StringResources.DriverInstallErrorWrongHash;
            }

            return "";
        }

        #endregion
    }
}
