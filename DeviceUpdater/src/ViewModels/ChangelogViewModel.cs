namespace DeviceUpdater.ViewModels
{
    #region usings

    using System;
    using CoreResources.MVVM;
    using DeviceUpdaterLibrary.Models;

    #endregion

    /// <summary>
    ///     The view model for the changelog dialog.
    /// </summary>
    public class ChangelogViewModel : BindableBase
    {
        #region Fields

        private readonly string version;
        private readonly string changelog;

        #endregion

        #region Constructors

        /// <summary>
        ///     Constructor
        /// </summary>
        public ChangelogViewModel()
        {
            // This parameterless constructor serves only the XAML designer. At run time it throws,
            // so the sample values never reach users.
            if (!IsInDesignMode) throw new InvalidOperationException();
            version = "10.01";
            changelog = "I'm a changelog";
        }

        /// <summary>
        ///     Constructor
        /// </summary>
        /// <param name="firmwareInformation">The firmware information.</param>
        public ChangelogViewModel(FirmwareInformation firmwareInformation)
        {
            // Null firmware information leaves both properties null instead of throwing.
            version = firmwareInformation?.FirmwareVersion;
            changelog = firmwareInformation?.Changelog;
        }

        #endregion

        #region Properties

        /// <summary>
        ///     Gets the firmware version.
        /// </summary>
        /// <value>The firmware version.</value>
        public string Version => version;

        /// <summary>
        ///     Gets the changelog.
        /// </summary>
        /// <value>The changelog.</value>
        public string Changelog => changelog;

        #endregion
    }
}
