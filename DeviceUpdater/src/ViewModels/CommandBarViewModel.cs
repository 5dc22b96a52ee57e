/*
 * Backs the command bar with three commands, each built on first use: one starts a device search
 * on the shared device management service, one reloads the firmware lists, and one opens the
 * advanced options popup. The firmware refresh reports its progress through RefreshState, which
 * the view can bind to. It logs each stage, tries the download at most twice, and shows an error
 * popup if both attempts fail. Both services are process-wide singletons, so their state is shared
 * with the other view models.
 */
namespace DeviceUpdater.ViewModels
{
    #region usings

    using System;
    using CoreResources.MVVM;
    using Services;
    using Resources.Localization;

    #endregion

    /// <summary>
    ///     The view model for the command bar.
    /// </summary>
    public class CommandBarViewModel : BindableBase
    {
        #region Fields

        /// <summary>
        /// Same singleton instance that the device management view model subscribes to for reader
        /// added and removed events.
        /// </summary>
        private readonly DeviceManagementService deviceManagementService = DeviceManagementService.Instance;

        private readonly GlobalFirmwareManagementService globalFirmwareManagementService =
            GlobalFirmwareManagementService.Instance;

        /// <summary>
        /// Holds the enum's default value until the first refresh starts; only
        /// RefreshFirmwareListAsync changes it, through the private setter.
        /// </summary>
        private CommandBarRefreshState refreshState;
        private RelayCommand searchDevicesCommand;
        private RelayCommand refreshFirmwareListsCommand;
        private RelayCommand openAdvancedOptionsCommand;

        #endregion

        #region Constructors

        /// <summary>
        ///     Constructor
        /// </summary>
        public CommandBarViewModel()
        {
        }

        #endregion

        #region Properties

        /// <summary>
        ///     Gets the <see cref="GlobalFirmwareManagementService" />.
        /// </summary>
        /// <value>The <see cref="GlobalFirmwareManagementService" />.</value>
        public GlobalFirmwareManagementService GlobalFirmwareManagementService => globalFirmwareManagementService;

        /// <summary>
        ///     Gets the refresh state. <see cref="CommandBarRefreshState" />.
        /// </summary>
        /// <value>The refresh state. <see cref="CommandBarRefreshState" />.</value>
        public CommandBarRefreshState RefreshState
        {
            get => refreshState;
            // The setter goes through SetProperty, so bindings on RefreshState are notified of
            // each change.
            private set => SetProperty(ref refreshState, value);
        }

        /// <summary>
        ///     Gets the search devices command.
        /// </summary>
        /// <value>The search devices command.</value>
        public RelayCommand SearchDevicesCommand
        {
            get
            {
                // Built on first access and reused afterwards, so the binding always gets the same
                // command instance.
                if (searchDevicesCommand == null)
                    searchDevicesCommand = new RelayCommand(o =>
                    {
                        // The returned task is not awaited, so the command returns without waiting
                        // for the search to finish.
                        deviceManagementService.SearchForDevicesAsync();
                    });

                return searchDevicesCommand;
            }
        }

        /// <summary>
        ///     Gets the refresh firmware lists command.
        /// </summary>
        /// <value>The refresh firmware lists command.</value>
        public RelayCommand RefreshFirmwareListsCommand
        {
            get
            {
                if (refreshFirmwareListsCommand == null)
                    refreshFirmwareListsCommand = new RelayCommand(o =>
                    {
                        // Overlapping refreshes are prevented inside RefreshFirmwareListAsync, not
                        // here.
                        RefreshFirmwareListAsync();
                    });

                return refreshFirmwareListsCommand;
            }
        }

        /// <summary>
        ///     Gets the open advanced options command.
        /// </summary>
        /// <value>The open advanced options command.</value>
        public RelayCommand OpenAdvancedOptionsCommand
        {
            get
            {
                if (openAdvancedOptionsCommand == null)
                    openAdvancedOptionsCommand = new RelayCommand(o =>
                    {
                        // A new AdvancedOptionViewModel is created on every click, so its driver
                        // search runs again each time the popup opens.
                        PopupService.ShowCustomPopup("Advanced options", new AdvancedOptionViewModel(), null, false);
                    });

                return openAdvancedOptionsCommand;
            }
        }

        #endregion
        #region Methods

        /// <summary>
        /// async void lets the command call it directly; the state moves from IsRefreshing to
        /// either RefreshSuccessful or RefreshFailed.
        /// </summary>
        private async void RefreshFirmwareListAsync()
        {
            // A click during a running refresh returns here, because IsRefreshing is set before
            // the first await.
            if (RefreshState == CommandBarRefreshState.IsRefreshing) return;

            RefreshState = CommandBarRefreshState.IsRefreshing;
            LogService.Instance.AddMessage(StringResources.RetrievingFirmwareList);

            var isSuccessful = false;
            // At most two attempts, with no delay between them. For example, false and then true
            // leads to the success branch after the second try, while false twice leads to the
            // failure branch.
            for (var i = 0; i < 2; i++)
            {
                isSuccessful = await globalFirmwareManagementService.RefreshFirmwareListAsync();
                if (isSuccessful) break;
            }

            if (isSuccessful)
            {
                LogService.Instance.AddMessage(StringResources.RetrieveFirmwareListSuccessful);
                RefreshState = CommandBarRefreshState.RefreshSuccessful;
            }
            else
            {
                LogService.Instance.AddMessage(StringResources.RetrieveFirmwareListFailed);
                // The error popup is given an empty FirmwareCollectionUpdateFailedViewModel;
                // RefreshFailed is set only after this call returns.
                PopupService.ShowCustomPopup(StringResources.Error, new FirmwareCollectionUpdateFailedViewModel(), null, true);
                RefreshState = CommandBarRefreshState.RefreshFailed;
            }
        }

        #endregion
    }
}
