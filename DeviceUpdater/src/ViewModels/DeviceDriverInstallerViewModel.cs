using CoreResources.MVVM;
using DeviceUpdater.Interfaces;

namespace DeviceUpdater.ViewModels
{
    /// <summary>
    /// The view model for the device driver installer.
    /// </summary>
    public class DeviceDriverInstallerViewModel : BindableBase
    {


        private readonly IDeviceDriverInstallerService driverInstallerService;
        private readonly string name;

        private RelayCommand installDriverCommand;
        private RelayCommand uninstallDriverCommand;


        /// <summary>
        /// Initializes a new instance of the <see cref="DeviceDriverInstallerViewModel"/> class.
        /// </summary>
        public DeviceDriverInstallerViewModel()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DeviceDriverInstallerViewModel"/> class.
        /// </summary>
        /// <param name="driverInstallerService">The <see cref="IDeviceDriverInstallerService"/>.</param>
        /// <param name="name">The name.</param>
        public DeviceDriverInstallerViewModel(IDeviceDriverInstallerService driverInstallerService, string name)
        {
            // The name is the display text for the entry, for example "RFID reader".
            this.driverInstallerService = driverInstallerService;
            this.name = name;
        }

        /// <summary>
        /// Gets the <see cref="IDeviceDriverInstallerService"/>.
        /// </summary>
        /// <value>The <see cref="IDeviceDriverInstallerService"/>.</value>
        public IDeviceDriverInstallerService DriverInstallerService => driverInstallerService;

        /// <summary>
        /// Gets the name of the device driver.
        /// </summary>
        /// <value>The name.</value>
        public string Name => name;

        /// <summary>
        /// Gets the <see cref="RelayCommand"/> for the install driver command.
        /// </summary>
        /// <value>The <see cref="RelayCommand"/> for the install driver command.</value>
        public RelayCommand InstallDriverCommand
        {
            // The command is created on first read and then cached. The value returned by
            // InstallDriverAsync is discarded.
            get { return installDriverCommand ?? (installDriverCommand = new RelayCommand(o => { driverInstallerService.InstallDriverAsync(); })); }
        }

        /// <summary>
        /// Gets the <see cref="RelayCommand"/> for the uninstall driver command.
        /// </summary>
        /// <value>The <see cref="RelayCommand"/> for the uninstall driver command.</value>
        public RelayCommand UninstallDriverCommand
        {
            // The command is created on first read and then cached. It calls UninstallDriver
            // directly on the service.
            get { return uninstallDriverCommand ?? (uninstallDriverCommand = new RelayCommand(o => { driverInstallerService.UninstallDriver(); })); }
        }

    }
}
