namespace DeviceUpdater.Services
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;

    using DeviceInterfaces.Core.CommandInterfaces.AT;
    using DeviceInterfaces.Core.CommandInterfaces.BootLoader;
    using DeviceInterfaces.Core.CommunicationInterfaces;
    using DeviceInterfaces.Net.Core.CommunicationInterfaces;
    using DeviceInterfaces.RfidReader;
    using DeviceInterfaces.RfidReader.CommandInterfaces;
    using DeviceInterfaces.RfidReader.Requests.AT;
    using DeviceInterfaces.RfidReader.Requests.BootLoader;

    using CoreResources.MVVM;

    using NetFramework.HidReader;

    /// <summary>
    /// Defines the <see cref="DeviceManagementService" />
    /// </summary>
    public class DeviceManagementService : BindableBase, IDisposable
    {
        #region Static Fields

        /// <summary>
        /// Created lazily by Instance without a lock, so the first access is expected from a single
        /// thread.
        /// </summary>
        private static DeviceManagementService instance;

        #endregion

        #region Fields

        /// <summary>
        /// Cancelled by StopContinuousSearchForDevicesAsync, which then replaces it, so later
        /// searches get a working token.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();

        private readonly Dictionary<string, RfidReaderInterface> rfidReaderInterfaces = new Dictionary<string, RfidReaderInterface>();

        private readonly Dictionary<string, HidReaderInterface> hidReaderInterfaces = new Dictionary<string, HidReaderInterface>();

        /// <summary>
        /// Port name mapped to the time until which FilterComPorts skips it; expired entries are
        /// removed lazily there.
        /// </summary>
        private readonly Dictionary<string, DateTime> ignoredComPorts = new Dictionary<string, DateTime>();

        /// <summary>
        /// Holds a port while a probe on it runs, so overlapping search rounds never probe the same
        /// port twice.
        /// </summary>
        private readonly Dictionary<string, Task> addRfidReaderTasks = new Dictionary<string, Task>();

        private bool isDisposed;

        private bool isBusy;

        private bool isSearching;

        private bool isContinuousSearchEnabled;

        private Task continuousHidSearchTask;

        private Task continuousCdcSearchTask;

        #endregion

        #region Constructors

        private DeviceManagementService()
        {
        }

        /// <summary>
        /// Releases the resources using by this instance.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// In derived classes overrides this method to release resources.
        /// </summary>
        /// <param name="disposing">true to release both managed and unmanaged resources; false to release only unmanaged resources.</param>
        protected virtual void Dispose(bool disposing)
        {
            if (isDisposed)
            {
                return;
            }

            // Only marks the instance; nothing is released here, and a second call returns early.
            isDisposed = true;
        }

        #endregion

        #region Events

        /// <summary>
        /// The RfidReader has been added or removed.
        /// </summary>
        public event EventHandler<RfidReaderInterfaceManagementEvent> RfidReaderInterfaceAdded;

        /// <summary>
        /// The RfidReader has been added or removed.
        /// </summary>
        public event EventHandler<RfidReaderInterfaceManagementEvent> RfidReaderInterfaceRemoved;

        /// <summary>
        /// The HidReader has been added or removed.
        /// </summary>
        public event EventHandler<HidReaderInterfaceManagementEvent> HidReaderInterfaceAdded;

        /// <summary>
        /// The HidReader has been added or removed.
        /// </summary>
        public event EventHandler<HidReaderInterfaceManagementEvent> HidReaderInterfaceRemoved;

        #endregion

        #region Properties

        /// <summary>
        /// Gets the Instance
        /// </summary>
        public static DeviceManagementService Instance => instance ?? (instance = new DeviceManagementService());

        #endregion

        #region Public Methods

        /// <summary>
        /// The GetRfidReaderInterfaces returns a list with the intialized RfidReaders.
        /// </summary>
        /// <returns>A List with the initialized RfidReaders.</returns>
        public IEnumerable<RfidReaderInterface> GetRfidReaderInterfaces()
        {
            IEnumerable<RfidReaderInterface> interfaces;
            // The snapshot is copied under the lock so callers can enumerate it while the searches
            // change the dictionary.
            lock (this.rfidReaderInterfaces)
            {
                interfaces = this.rfidReaderInterfaces.Values.ToList();
            }

            return interfaces;
        }


        /// <summary>
        /// The GetHidReaderInterfaces returns a list with the intialized HidReaders.
        /// </summary>
        /// <returns>A List with the initialized HidReaders.</returns>
        public IEnumerable<HidReaderInterface> GetHidReaderInterfaces()
        {
            IEnumerable<HidReaderInterface> interfaces;
            lock (this.hidReaderInterfaces)
            {
                interfaces = this.hidReaderInterfaces.Values.ToList();
            }

            return interfaces;
        }

        /// <summary>
        /// The StartContinuousSearchForReaders triggers a continuous search for connected Rfid and Hid readers.
        /// </summary>
        public void StartContinuousSearchForDevices()
        {
            // The flags are plain fields without locking, so these guards rely on being called
            // from one thread.
            if (this.isBusy || this.isSearching || this.isContinuousSearchEnabled)
            {
                return;
            }

            this.isBusy = true;
            this.isContinuousSearchEnabled = true;

            // Not awaited; the loops run until the token is cancelled and the tasks are kept for
            // the stop method to await.
            this.continuousHidSearchTask = ContinuousSearchForHidReadersAsync(this.cancellationTokenSource.Token);
            this.continuousCdcSearchTask = ContinuousSearchForRfidReadersAsync(this.cancellationTokenSource.Token);

            this.isBusy = false;
        }

        /// <summary>
        /// The StopContinuousSearchForReaders stops the continuous search for connected Rfid and Hid readers.
        /// </summary>
        public async void StopContinuousSearchForDevicesAsync()
        {
            if (this.isBusy || !this.isContinuousSearchEnabled)
            {
                return;
            }

            this.isBusy = true;

            try
            {
                this.cancellationTokenSource.Cancel();
                await Task.WhenAll(this.continuousCdcSearchTask, this.continuousHidSearchTask);

                this.cancellationTokenSource = new CancellationTokenSource();
                this.continuousCdcSearchTask = null;
                this.continuousHidSearchTask = null;
                this.isContinuousSearchEnabled = false;
            }
            finally
            {
                this.isBusy = false;
            }
        }

        /// <summary>
        /// FilterComPorts removes com ports from the input list which have an rfidReader assigned or was identified as a non valid rfidReader in the last 5 seconds
        /// </summary>
        /// <param name="comPorts">The comPorts to filter</param>
        public void FilterComPorts(ref List<string> comPorts)
        {
            if (comPorts == null)
            {
                comPorts = new List<string>();
                return;
            }

            // Walks backwards so RemoveAt does not shift entries that have not been checked yet.
            for (var i = comPorts.Count - 1; i >= 0; i--)
            {
                if (this.rfidReaderInterfaces.ContainsKey(comPorts[i]))
                {
                    comPorts.RemoveAt(i);
                    continue;
                }

                if (this.addRfidReaderTasks.ContainsKey(comPorts[i]))
                {
                    comPorts.RemoveAt(i);
                    continue;
                }

                if (!this.ignoredComPorts.TryGetValue(comPorts[i], out DateTime timeoutDateTime))
                {
                    continue;
                }

                // A port whose ignore time has passed is kept in the list and its entry dropped,
                // so it is probed again this round.
                if (timeoutDateTime > DateTime.Now)
                {
                    comPorts.RemoveAt(i);
                }
                else
                {
                    this.ignoredComPorts.Remove(comPorts[i]);
                }
            }
        }

        /// <summary>
        /// ContinuousSearchForReadersAsync searches every 5s for connected Rfid readers.
        /// </summary>
        /// <param name="cancellationToken">The cancellationToken</param>
        /// <returns>A <see cref="Task"/>.</returns>
        private async Task ContinuousSearchForRfidReadersAsync(CancellationToken cancellationToken)
        {
            while (true)
            {
                try
                {
                    // Cancellation raises here or in Delay and ends the loop; any other failure is
                    // swallowed and the next round starts after no delay.
                    cancellationToken.ThrowIfCancellationRequested();
                    await this.SearchForRfidReadersAsync(cancellationToken);
                    await Task.Delay(5000, cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch
                {
                    // ignored
                }
            }
        }

        /// <summary>
        /// ContinuousSearchForHidReadersAsync searches every 1s for connected Hid readers.
        /// </summary>
        /// <param name="cancellationToken">The cancellationToken</param>
        /// <returns>A <see cref="Task"/>.</returns>
        private async Task ContinuousSearchForHidReadersAsync(CancellationToken cancellationToken)
        {
            try
            {
                while (true)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    try
                    {
                        await this.SearchForHidReadersAsync();
                    }
                    catch
                    {
                        // ignored; the next round scans again
                    }

                    await Task.Delay(1000, cancellationToken);
                }
            }
            catch (OperationCanceledException)
            {
                // ignored
            }
        }

        /// <summary>
        /// The SearchForDevicesAsync searches for connected Rfid and Hid readers.
        /// </summary>
        public async void SearchForDevicesAsync()
        {
            if (this.isBusy || this.isSearching)
            {
                return;
            }

            try
            {
                this.isBusy = true;
                this.isSearching = true;
                await Task.WhenAll(
                    this.SearchForRfidReadersAsync(this.cancellationTokenSource.Token),
                    this.SearchForHidReadersAsync());
            }
            finally
            {
                this.isBusy = false;
                this.isSearching = false;
            }
        }

        /// <summary>
        /// IgnoreComPort adds a com port which should be ignored during the search.
        /// </summary>
        /// <param name="portName">
        /// The portName to ignore.
        /// </param>
        /// <param name="until">
        /// The datetime until the port should be ignored.
        /// </param>
        public void IgnoreComPort(string portName, DateTime until)
        {
            if (string.IsNullOrEmpty(portName))
            {
                return;
            }

            // Remove then Add replaces an existing entry instead of throwing on a duplicate key.
            this.ignoredComPorts.Remove(portName);
            this.ignoredComPorts.Add(portName, until);
        }

        /// <summary>
        /// Searches for the com ports of connected devices with the vendor ID.
        /// </summary>
        /// <param name="timeout">
        /// The timeout for the operation in ms.
        /// </param>
        /// <param name="cancellationToken">
        /// The cancellationToken
        /// </param>
        /// <returns>A <see cref="Task"/> with a list containing all the found comPorts</returns>
        private static async Task<List<string>> GetWmiPortsAsync(int timeout, CancellationToken cancellationToken)
        {
            // Only ports reported with this vendor ID are returned; these are opened directly
            // without an identification request.
            var portsTask = Task.Run(() => SerialCommunicationInterface.GetAvailableComPorts("20DB", null).ToList().Select(o => o.Name).ToList()); // vendor ID

            try
            {
                var completedTask = await Task.WhenAny(portsTask, Task.Delay(timeout, cancellationToken));
                // On timeout the enumeration keeps running in the background and its result is
                // discarded, leaving an empty list.
                if (completedTask != portsTask)
                {
                    return new List<string>();
                }

                // Distinct removes duplicate names, because a duplicate would make
                // addRfidReaderTasks.Add throw.
                return portsTask?.Result?.Distinct().ToList() ?? new List<string>();
            }
            catch
            {
                return new List<string>();
            }
        }

        /// <summary>
        /// Searches for all available com ports.
        /// </summary>
        /// <param name="timeout">
        /// The timeout for the operation in ms.
        /// </param>
        /// <param name="cancellationToken">
        /// The cancellationToken
        /// </param>
        /// <returns>
        /// A <see cref="Task"/> with a list containing all the found comPorts.
        /// </returns>
        private static async Task<List<string>> GetAllPortsAsync(int timeout, CancellationToken cancellationToken)
        {
            var nativePortsTask = Task.Run(() => SerialCommunicationInterface.ListAvailableComPorts());

            try
            {
                var completedTask = await Task.WhenAny(nativePortsTask, Task.Delay(timeout, cancellationToken));
                if (completedTask != nativePortsTask)
                {
                    return new List<string>();
                }

                return nativePortsTask?.Result?.Distinct().ToList() ?? new List<string>();
            }
            catch
            {
                return new List<string>();
            }
        }

        private async Task SearchForRfidReadersAsync(CancellationToken cancellationToken)
        {
            var allPorts = await GetAllPortsAsync(5000, cancellationToken);
            var wmiPorts = await GetWmiPortsAsync(5000, cancellationToken);
            // Vendor ports are taken out of the full list so each port is probed by only one of
            // the two paths below.
            foreach (var wmiPort in wmiPorts)
            {
                allPorts.Remove(wmiPort);
            }

            // Filtering happens after the split so already added, pending or ignored ports drop
            // out of both lists.
            this.FilterComPorts(ref allPorts);
            this.FilterComPorts(ref wmiPorts);

            foreach (var port in allPorts)
            {
                // The continuation runs on the captured synchronization context so the dictionary
                // is changed on the thread that added the entry; this needs a context such as the
                // UI thread.
                var addReaderTask = this.SearchAndAddReaderOnPortAsync(port).ContinueWith(o =>
                {
                    this.addRfidReaderTasks.Remove(port);
                }, TaskScheduler.FromCurrentSynchronizationContext());
                // Registered right after the probe starts; the probe waits 5 s first, so the
                // continuation cannot remove the entry before it is added.
                this.addRfidReaderTasks.Add(port, addReaderTask);
            }

            foreach (var port in wmiPorts)
            {
                var addReaderTask = this.TryOpenAndAddReader(port).ContinueWith(o =>
                {
                    this.addRfidReaderTasks.Remove(port);
                }, TaskScheduler.FromCurrentSynchronizationContext());
                this.addRfidReaderTasks.Add(port, addReaderTask);
            }
        }

        private async Task<bool> TryOpenAndAddReader(string portName)
        {
            // Waits 5 s before opening, giving a newly attached device time to settle.
            await Task.Delay(5000);
            var communicationInterface = new SerialCommunicationInterface(portName)
            {
                RtsEnabled = true
            };

            await communicationInterface.OpenInterfaceAsync().ConfigureAwait(true);
            if (!communicationInterface.IsOpen || communicationInterface.IsFaulted)
            {
                communicationInterface.Dispose();
                return false;
            }

            var rfidReaderInterface = new RfidReaderInterface(communicationInterface, 2500);
            // Keyed by the interface identifier, which RemoveRfidReaderInterface reads as the com
            // port name; a duplicate key makes Add throw.
            this.rfidReaderInterfaces.Add(communicationInterface.Identifier, rfidReaderInterface);

            this.RfidReaderInterfaceAdded?.Invoke(this, new RfidReaderInterfaceManagementEvent(rfidReaderInterface));

            return true;
        }

        private async Task<bool> SearchAndAddReaderOnPortAsync(string portName)
        {
            await Task.Delay(5000);
            var communicationInterface = new SerialCommunicationInterface(portName)
            {
                RtsEnabled = true
            };

            await communicationInterface.OpenInterfaceAsync().ConfigureAwait(true);
            if (!communicationInterface.IsOpen || communicationInterface.IsFaulted)
            {
                communicationInterface.Dispose();
                return false;
            }

            var atCommandInterface = new CustomATCommandInterface(communicationInterface, 2500);
            // A lone carriage return is sent and then 500 ms waited, presumably so the reader
            // answers the next request cleanly.
            await communicationInterface.WriteDataAsync(Encoding.ASCII.GetBytes("\r"));
            await Task.Delay(500);

            var requestResult = await atCommandInterface.HandleRequestAsync(new GetDeviceInformationRequest()).ConfigureAwait(true);

            // A device answering the AT request is kept only if its name contains one of the valid
            // reader names, compared case-insensitively.
            if (requestResult?.Success == true && !string.IsNullOrEmpty(requestResult.Name))
            {
                foreach (var reader in global::Defines.ValidReaderNames)
                {
                    if (requestResult.Name.IndexOf(reader, StringComparison.InvariantCultureIgnoreCase) != -1)
                    {
                        // Only the AT command wrapper is disposed; the serial interface stays open
                        // and is handed to the new reader interface.
                        atCommandInterface.Dispose();

                        var rfidReaderInterface = new RfidReaderInterface(communicationInterface, 2500);
                        this.rfidReaderInterfaces.Add(communicationInterface.Identifier, rfidReaderInterface);
                        this.RfidReaderInterfaceAdded?.Invoke(this, new RfidReaderInterfaceManagementEvent(rfidReaderInterface));

                        return true;
                    }
                }

                atCommandInterface.Dispose();
                communicationInterface.Dispose();
                return false;
            }

            // No usable AT answer, so the port is tried as a device in boot loader mode with a 1 s
            // timeout.
            atCommandInterface.Dispose();
            var blCommandInterface = new BootLoaderCommandInterface(communicationInterface, 1000);

            var blRequestResult = await blCommandInterface.HandleRequestAsync(new UnlockBootLoaderRequest()).ConfigureAwait(true);
            if (blRequestResult?.Success == true)
            {
                blCommandInterface.Dispose();

                var rfidReaderInterface = new RfidReaderInterface(communicationInterface, 2500);
                this.rfidReaderInterfaces.Add(communicationInterface.Identifier, rfidReaderInterface);

                this.RfidReaderInterfaceAdded?.Invoke(this, new RfidReaderInterfaceManagementEvent(rfidReaderInterface));
                return true;
            }

            blCommandInterface.Dispose();
            communicationInterface.Dispose();

            return false;
        }
        
        private async Task SearchForHidReadersAsync()
        {
            // The scan runs off the calling thread; the result list is changed below, so it must
            // be a fresh list per scan.
            var newInterfaces = await Task.Run(() => HidReaderInterface.ScanForReader());

            var existingPaths = this.hidReaderInterfaces.Keys.ToList();

            // cleanup interface collection.
            for (var i = existingPaths.Count - 1; i >= 0; i--)
            {
                for (var index = newInterfaces.Count - 1; index >= 0; index--)
                {
                    // Device paths match case-insensitively; each path matched on both sides is
                    // dropped from both lists, leaving only removed and new devices.
                    if (string.Equals(existingPaths[i], newInterfaces[index].DevicePath, StringComparison.InvariantCultureIgnoreCase))
                    {
                        // interface exists in collection and on new scan.
                        existingPaths.RemoveAt(i);
                        newInterfaces.RemoveAt(index);
                        break;
                    }
                }
            }

            // remove existing interfaces which were not found on the new scan
            for (var i = existingPaths.Count - 1; i >= 0; i--)
            {
                this.RemoveHidReaderInterface(existingPaths[i]);
            }

            // checking for new interfaces made the connection, give the new interfaces a chance to init
            if (newInterfaces.Count > 0)
            {
                // Waits 2 s once per round, not per device, before querying new readers.
                await Task.Delay(2000);
            }

            // add all other interfaces
            foreach (var hidReaderInterface in newInterfaces)
            {
                // Serial and firmware version are read before the add event so handlers see them
                // filled in.
                hidReaderInterface.GetSerial();
                hidReaderInterface.GetFWVersion();

                // A manual and a continuous search can both find the same new reader during the
                // wait above; only the first one adds it.
                if (this.hidReaderInterfaces.ContainsKey(hidReaderInterface.DevicePath))
                {
                    continue;
                }

                this.hidReaderInterfaces.Add(hidReaderInterface.DevicePath, hidReaderInterface);

                this.HidReaderInterfaceAdded?.Invoke(this, new HidReaderInterfaceManagementEvent(hidReaderInterface));
            }
        }

        /// <summary>
        /// Removes and disposes the RfidReader with the given identifier and ignores its com port for 5 seconds.
        /// </summary>
        /// <param name="identifier">The identifier of the RfidReader.</param>
        public void RemoveRfidReaderInterface(string identifier)
        {
            if (!this.rfidReaderInterfaces.TryGetValue(identifier, out RfidReaderInterface rfidReaderInterface))
            {
                return;
            }

            var comPortName = rfidReaderInterface?.CommunicationInterface?.Identifier;
            rfidReaderInterface.Dispose();
            if (comPortName != null)
            {
                // Example: removed at 10:00:00, the port is skipped by searches until 10:00:05.
                var ignoreTime = DateTime.Now.Add(new TimeSpan(0, 0, 5));
                // An existing later ignore time, such as one set by IgnoreComPort, is kept rather
                // than shortened.
                if (!this.ignoredComPorts.TryGetValue(comPortName, out DateTime value) || value < ignoreTime)
                {
                    this.ignoredComPorts.Remove(comPortName);
                    this.ignoredComPorts.Add(comPortName, ignoreTime);
                }
            }

            this.rfidReaderInterfaces.Remove(identifier);
            this.RfidReaderInterfaceRemoved?.Invoke(this, new RfidReaderInterfaceManagementEvent(rfidReaderInterface));
        }

        /// <summary>
        /// Removes the HidReader with the given device path.
        /// </summary>
        /// <param name="devicePath">The device path of the HidReader.</param>
        public void RemoveHidReaderInterface(string devicePath)
        {
            if (!this.hidReaderInterfaces.TryGetValue(devicePath, out HidReaderInterface hidReaderInterface))
            {
                return;
            }

            // Unlike serial readers, the HID interface is not disposed here and no ignore time is
            // set.
            this.hidReaderInterfaces.Remove(devicePath);
            this.HidReaderInterfaceRemoved?.Invoke(this, new HidReaderInterfaceManagementEvent(hidReaderInterface));
        }

        #endregion
    }
}
