/*
 * Keeps the Devices collection in step with the reader interfaces held by the shared device
 * management service. It subscribes to the added and removed events for RFID and HID readers,
 * loads the interfaces already present, and starts a continuous device search when not in design
 * mode. Each interface gets its own device view model, which is disposed when the interface is
 * removed. It also answers the restart-as-administrator request, passing it on to the app only
 * while no device reports IsUpdating.
 */
namespace DeviceUpdater.ViewModels
{
    #region usings

    using System;
    using System.Collections.ObjectModel;
    using System.Linq;
    using CoreResources.MVVM;
    using DeviceInterfaces.RfidReader;
    using Interfaces;
    using Services;
    using NetFramework.HidReader;

    #endregion

    /// <summary>
    ///     The viewmodel for the device management.
    /// </summary>
    public class DeviceManagementViewModel : BindableBase
    {
        #region Constants

        /// <summary>
        ///     The message type to start the restart as administrator command
        /// </summary>
        public const string RequestRestartAsAdministratorMediatorMessage = "RequestRestartAsAdministratorMediatorMessage";

        #endregion

        #region Fields

        private readonly DeviceManagementService deviceManagementService = DeviceManagementService.Instance;

        /// <summary>
        /// Mixed list of RFID and HID device view models, exposed to the view through Devices.
        /// </summary>
        private readonly ObservableCollection<IDeviceViewModel> devices = new ObservableCollection<IDeviceViewModel>();

        #endregion

        #region Constructors

        /// <summary>
        ///     Constructor
        /// </summary>
        public DeviceManagementViewModel()
        {
            // Handlers are attached before the current interfaces are listed, so an interface
            // reported after listing still reaches the collection.
            deviceManagementService.RfidReaderInterfaceAdded += DeviceManagementService_RfidReaderInterfaceAdded;
            deviceManagementService.RfidReaderInterfaceRemoved += DeviceManagementService_RfidReaderInterfaceRemoved;

            deviceManagementService.HidReaderInterfaceAdded += DeviceManagementService_HidReaderInterfaceAdded;
            deviceManagementService.HidReaderInterfaceRemoved += DeviceManagementService_HidReaderInterfaceRemoved;

            // Interfaces that existed before this view model was created go through the same add
            // path as those reported later by events.
            deviceManagementService.GetRfidReaderInterfaces().ToList()
                .ForEach(o => AddRfidReaderInterface(o));

            deviceManagementService.GetHidReaderInterfaces().ToList()
                .ForEach(o => AddHidReaderInterface(o));
            // In the designer no search is started; instead, three RFID reader view models built
            // with the parameterless constructor serve as sample entries.
            if (!IsInDesignMode)
                deviceManagementService.StartContinuousSearchForDevices();
            else
            {
                Devices.Add(new RfidReaderViewModel());
                Devices.Add(new RfidReaderViewModel());
                Devices.Add(new RfidReaderViewModel());
            }

            // Receives the message sent by AppRestartAsAdministratorView; if any device is
            // updating, the request is dropped without feedback.
            Mediator.Register(RequestRestartAsAdministratorMediatorMessage, o =>
            {
                if (CanCloseWindow()) Mediator.NotifyColleagues(App.RestartAsAdministratorMediatorMessage, null);
            });
        }

        #endregion

        #region Properties

        /// <summary>
        ///     Gets the devices.
        /// </summary>
        /// <value>The devices.</value>
        public ObservableCollection<IDeviceViewModel> Devices => devices;

        #endregion

        #region Event handlers

        private void DeviceManagementService_RfidReaderInterfaceAdded(object sender,
            RfidReaderInterfaceManagementEvent e)
        {
            AddRfidReaderInterface(e.RfidReaderInterface);
        }

        private void DeviceManagementService_RfidReaderInterfaceRemoved(object sender,
            RfidReaderInterfaceManagementEvent e)
        {
            RemoveRfidReaderInterface(e.RfidReaderInterface);
        }

        private void DeviceManagementService_HidReaderInterfaceAdded(object sender,
            HidReaderInterfaceManagementEvent e)
        {
            AddHidReaderInterface(e.HidReaderInterface);
        }

        private void DeviceManagementService_HidReaderInterfaceRemoved(object sender,
            HidReaderInterfaceManagementEvent e)
        {
            RemoveHidReaderInterface(e.HidReaderInterface);
        }

        #endregion

        #region Methods

        /// <summary>
        /// The view model is added even for a faulted interface, and the service is then asked to
        /// remove that interface by identifier; if the service raises the removed event,
        /// RemoveRfidReaderInterface takes the entry back out.
        /// </summary>
        private void AddRfidReaderInterface(RfidReaderInterface rfidReaderInterface)
        {
            var rfidReaderViewModel = new RfidReaderViewModel(rfidReaderInterface);
            Devices.Add(rfidReaderViewModel);

            if (rfidReaderInterface.IsFaulted)
            {
                deviceManagementService.RemoveRfidReaderInterface(rfidReaderInterface.CommunicationInterface
                    .Identifier);
            }
        }

        private void RemoveRfidReaderInterface(RfidReaderInterface rfidReaderInterface)
        {
            // Only the first matching entry is removed. Returning right after Remove also stops
            // the foreach before it enumerates a collection that has just changed.
            foreach (var device in Devices)
            {
                if (device is RfidReaderViewModel rfidReaderViewModel &&
                    rfidReaderViewModel.RfidReaderInterface.Equals(rfidReaderInterface))
                {
                    Devices.Remove(rfidReaderViewModel);
                    // Disposed here because this class created the view model in
                    // AddRfidReaderInterface.
                    rfidReaderViewModel.Dispose();
                    return;
                }
            }
        }

        /// <summary>
        /// Unlike the RFID path, there is no faulted check for HID interfaces.
        /// </summary>
        private void AddHidReaderInterface(HidReaderInterface hidReaderInterface)
        {
            var hidReaderViewModel = new HidReaderViewModel(hidReaderInterface);
            Devices.Add(hidReaderViewModel);
        }

        private void RemoveHidReaderInterface(HidReaderInterface hidReaderInterface)
        {
            foreach (var device in Devices)
            {
                if (device is HidReaderViewModel hidReaderViewModel &&
                    hidReaderViewModel.HidReaderInterface.Equals(hidReaderInterface))
                {
                    Devices.Remove(hidReaderViewModel);
                    hidReaderViewModel.Dispose();
                    return;
                }
            }
        }

        /// <summary>
        /// Returns false as soon as one device is updating; an empty list returns true.
        /// </summary>
        private bool CanCloseWindow()
        {
            foreach (var device in Devices)
                if (device.IsUpdating)
                    return false;

            return true;
        }

        #endregion
    }
}
