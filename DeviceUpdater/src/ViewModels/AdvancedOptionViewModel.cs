/*
 * Holds the driver installer entries shown in the advanced options popup, one per reader type, and
 * starts a driver search on each entry's installer service as soon as the view model is built.
 */
namespace DeviceUpdater.ViewModels
{
    #region usings

    using System.Collections.ObjectModel;
    using CoreResources.MVVM;
    using static Defines;
    using Factories;

    #endregion

    /// <summary>
    ///     The view model for the advanced options.
    /// </summary>
    public class AdvancedOptionViewModel : BindableBase
    {

        /// <summary>
        /// Built once per instance from the factory, one entry for the default reader type and one
        /// for the Bluetooth type; each string is passed through as the entry's Name.
        /// </summary>
        private readonly ObservableCollection<DeviceDriverInstallerViewModel> deviceDriverInstaller =
            new ObservableCollection<DeviceDriverInstallerViewModel>
            {
                new DeviceDriverInstallerViewModel(DeviceDriverInstallerServiceFactory.CreateInstallerService(RfidReaderType.Default), "RFID reader"),
                new DeviceDriverInstallerViewModel(DeviceDriverInstallerServiceFactory.CreateInstallerService(RfidReaderType.Bluetooth), "Bluetoothreader")
            };


        #region Constructors

        /// <summary>
        ///     Constructor
        /// </summary>
        public AdvancedOptionViewModel()
        {
            // The command bar creates a new instance each time the popup opens, so every opening
            // starts a fresh search for both drivers.
            foreach (var driverInstaller in DeviceDriverInstaller)
            {
                driverInstaller.DriverInstallerService.SearchForDeviceDriver();
            }
        }

        #endregion

        #region Properties

        /// <summary>
        ///     Gets the <see cref="ObservableCollection{DeviceDriverInstallerViewModel}" />.
        /// </summary>
        /// <value>The <see cref="ObservableCollection{DeviceDriverInstallerViewModel}" />.</value>
        public ObservableCollection<DeviceDriverInstallerViewModel> DeviceDriverInstaller => deviceDriverInstaller;

        #endregion
    }
}
