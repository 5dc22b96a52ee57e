using CoreResources.MVVM;
using DeviceInterfaces.Core.CommunicationInterfaces;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Ports;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Management;

namespace DeviceInterfaces.Net.Core.CommunicationInterfaces
{
    // Implementation of DeviceInterfaces ICommunicationInterface
    public class SerialCommunicationInterface : BindableBase, ICommunicationInterface
    {
        private bool isDisposed;
        private readonly string portName;
        int baudRate = 115200;
        StopBits stopBits = StopBits.One;
        Parity parity = Parity.None;
        int dataBits = 8;
        int readTimeout = 10;
        int writeTimeout = 100;
        System.Text.Encoding encoding = System.Text.Encoding.ASCII;
        bool rtsEnabled;
        private SerialPort serialPort;

        // Keep track of serial port tasks and their state
        private Task<OpenOperationResult> openPortTask;
        private CancellationTokenSource openPortCancellationTokenSource;
        private TaskCompletionSource<CloseOperationResult> closePortTaskCompletionSource;
        private bool isOpen;
        private bool isBusy;
        private bool isFaulted;

        // Use an internal object for locking operations on shared resources. Another option is to use a semaphore.
        private readonly object internalLock = new object();

        public SerialCommunicationInterface(string portName)
        
        {
            // The port name must contain "COMx" where x is an integer; it is reduced to "COMx"
            // for use with System.IO.Ports.SerialPort.
            if (!ParsePortName(ref portName))
            {
                throw new ArgumentException("Invalid port name.");
            }

            this.portName = portName;
        }

        // Disposing closes the port.
        #region Dispose

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (isDisposed)
            {
                return;
            }

            isDisposed = true;

            if (disposing)
            {
                CloseInterfaceAsync();
            }
        }

        #endregion

        #region ICommunicationInterface Implementation

        // A property used to uniquely identify the interface.
        // This example passes the designated COM port string
        public string Identifier => portName;

        // IsOpen is used to help determine whether or not the interface has been opened.
        public bool IsOpen
        {
            get => isOpen;

            private set => SetProperty(ref isOpen, value);
        }

        // IsBusy is used to help determine if an operation is in progress - opening the port, closing the port, etc.
        public bool IsBusy
        {
            get => isBusy;

            private set => SetProperty(ref isBusy, value);
        }

        // IsFaulted is used to help determine if a communication interface is faulted.
        public bool IsFaulted
        {
            get => isFaulted;

            private set => SetProperty(ref isFaulted, value);
        }

        public int BaudRate {
            get => baudRate;
            set => SetPropertyLocked(ref baudRate, value);
        }
        public StopBits StopBits {
            get => stopBits;
            set => SetPropertyLocked(ref stopBits, value);
        }
        public Parity Parity {
            get => parity;
            set => SetPropertyLocked(ref parity, value);
        }
        public int DataBits {
            get => dataBits;
            set => SetPropertyLocked(ref dataBits, value);
        }
        public int ReadTimeout
        {
            get => readTimeout;
            set => SetPropertyLocked(ref readTimeout, value);
        }
        public int WriteTimeout
        {
            get => writeTimeout;
            set => SetPropertyLocked(ref writeTimeout, value);
        }
        public System.Text.Encoding Encoding
        {
            get => encoding;
            set => SetPropertyLocked(ref encoding, value);
        }
        public bool RtsEnabled
        {
            get => rtsEnabled;
            set => SetPropertyLocked(ref rtsEnabled, value);
        }

        public event EventHandler<DeviceInterfaces.Core.CommunicationInterfaces.DataReceivedEventArgs> DataReceived;

        public event EventHandler<InterfaceFaultedEventArgs> InterfaceFaulted;

        // Returns list of available COM port names (i.e. "COMx") on the system.
        // Useful for listing available ports to user before opening or identifying an interface.
        public static List<string> ListAvailableComPorts()
        {
            string[] ports;
            try
            {
                ports = SerialPort.GetPortNames();
            }
            catch
            {
                ports = Array.Empty<string>();
            }

            List<string> validPorts = new List<string>();
            for (int i = 0; i < ports.Length; i++)
            {
                if (ParsePortName(ref ports[i]))
                {
                    validPorts.Add(ports[i]);
                }
            }
            return validPorts;
        }

        public static IEnumerable<ComPort> GetAvailableComPorts(string vid=null, string pid=null)
        {
            // One pair whose null parts match any value filters exactly as vid and pid do.
            return GetAvailableComPorts(new[] { Tuple.Create(vid, pid) });
        }

        public static IEnumerable<ComPort> GetAvailableComPorts(IEnumerable<Tuple<string, string>> vidPidPairs)
        {
            Regex vidRegex = new Regex(@"VID_([0-9A-F]{4})");
            Regex pidRegex = new Regex(@"PID_([0-9A-F]{4})");
            using (var searcher = new ManagementObjectSearcher("SELECT * FROM WIN32_SerialPort"))
            {
                var ports = searcher.Get().Cast<ManagementBaseObject>().ToList();

                searcher.Dispose();

                return ports.Select(p => {
                    string name = p.GetPropertyValue("DeviceID").ToString();
                    int availability = Convert.ToInt32(p.GetPropertyValue("Availability"), System.Globalization.CultureInfo.DefaultThreadCurrentCulture);
                    string deviceVid = p.GetPropertyValue("PNPDeviceID").ToString();
                    string description = p.GetPropertyValue("Caption").ToString();
                    string localPid = null;

                    // Extract Vid and Pid
                    var vidMatch = vidRegex.Match(deviceVid);
                    var pidMatch = pidRegex.Match(deviceVid);
                    if (vidMatch.Success)
                    {
                        deviceVid = vidMatch.Groups[1].Value;
                    }
                    if (pidMatch.Success)
                    {
                        localPid = pidMatch.Groups[1].Value;
                    }

                    return new ComPort(name, deviceVid, localPid, description, availability);
                }).Where(o =>
                {
                    if (vidPidPairs == null) return true;
                    foreach (var pair in vidPidPairs)
                    {
                        if (pair?.Item1 == null || string.Compare(pair.Item1, o.Vid, StringComparison.InvariantCultureIgnoreCase) == 0)
                        {
                            if (pair?.Item2 == null || string.Compare(pair.Item2, o.Pid, StringComparison.InvariantCultureIgnoreCase) == 0)
                            {
                                return true;
                            }
                        }
                    }
                    return false;
                });
            }
        }


        // Converts port names that contain "COMx", where x is an integer, to "COMx".
        // Useful for establishing or verifying user input when expecting particular port name formatting.
        public static bool ParsePortName(ref string portName)
        {
            if (string.IsNullOrEmpty(portName))
            {
                return false;
            }

            var matcher = new Regex(@"COM\d+", RegexOptions.Compiled);
            var match = matcher.Match(portName);

            if (match.Success)
            {
                portName = match.Value;
                return true;
            }

            return false;
        }

        #endregion

        #region Private methods

        private bool SetPropertyLocked<T>(ref T property, T value, [CallerMemberName] string propertyName = null)
        {
            lock (internalLock)
            {
                return SetProperty(ref property, value, propertyName);
            }
        }

        #endregion

        #region OpenInterface Implementation

        // Attempts to open the serial port asynchronously. The blocking open call runs on a worker task inside
        // OpenInterfaceAsync(CancellationToken); a pending open is cancelled by CloseInterfaceAsync through
        // openPortCancellationTokenSource.
        public Task<OpenOperationResult> OpenInterfaceAsync()
        {
            lock (internalLock)
                {
                // Do nothing if port is in the process of being opened
                if (openPortTask != null)
                {
                    return openPortTask;
                }

                // Do nothing if port is already open
                if (serialPort != null)
                {
                    TaskCompletionSource<OpenOperationResult> tcs = new TaskCompletionSource<OpenOperationResult>();
                    tcs.SetResult(new OpenOperationResult(closePortTaskCompletionSource == null, null));
                    return tcs.Task;
                }

                // Open the port
                openPortCancellationTokenSource = new CancellationTokenSource();
                openPortTask = OpenInterfaceAsync(openPortCancellationTokenSource.Token);
                return openPortTask;
            }
        }

        #endregion

        #region CloseInterface Implementation

        // Attempts to close the serial port asynchronously. Similar to the OpenInterface example, see comments above for details on
        // how this implementation handles asynchronous operations.
        public Task<CloseOperationResult> CloseInterfaceAsync()
        {
            lock (internalLock)
            {
                // Do nothing if port is already in the process of being closed
                if (closePortTaskCompletionSource != null)
                {
                    return closePortTaskCompletionSource.Task;
                }

                // Cancel port open operation
                if (openPortTask != null)
                {
                    closePortTaskCompletionSource = new TaskCompletionSource<CloseOperationResult>();
                    openPortCancellationTokenSource.Cancel();
                    return closePortTaskCompletionSource.Task;
                }

                // Asynchronously close port execution
                if (serialPort != null)
                {
                    closePortTaskCompletionSource = new TaskCompletionSource<CloseOperationResult>();
                    CloseInterfaceInternalAsync();
                    return closePortTaskCompletionSource.Task;
                }

                // Port is already closed
                TaskCompletionSource<CloseOperationResult> tcs = new TaskCompletionSource<CloseOperationResult>();
                tcs.TrySetResult(new CloseOperationResult(true, null));
                return tcs.Task;
            }
        }

        // Closes the port by running ClosePort on a worker task, then clears the port state and
        // completes the pending close operation.
        private async void CloseInterfaceInternalAsync()
        {
            // TPL structure for calling a synchronous procedure (ClosePort) asynchronously
            SerialPort serialPort;
            TaskCompletionSource<CloseOperationResult> tcs;

            lock (internalLock)
            {
                serialPort = this.serialPort;
                tcs = closePortTaskCompletionSource;
            }

            if (serialPort == null)
            {
                lock (internalLock)
                {
                    tcs?.TrySetResult(new CloseOperationResult(true, null));
                    closePortTaskCompletionSource = null;
                }
                return;
            }

            var closePortResult = await Task
                .Run(() => ClosePort(serialPort))
                .ConfigureAwait(true);

            await Task.Delay(Defines.WaitTimeAfterClose).ConfigureAwait(true);

            lock (internalLock)
            {
                IsOpen = false;
                this.serialPort = null;

                tcs?.TrySetResult(closePortResult);
                closePortTaskCompletionSource = null;
            }
        }

        #endregion

        #region Open Port Methods

        // Responsible for reading from the open port in a TPL context.
        private async void ListenAsync(SerialPort serialPort)
        {
            int readBufferLength = 20;
            var buffer = new byte[readBufferLength];

            while (true)
            {
                try
                {
                    int bytesRead =
                        await serialPort.BaseStream.ReadAsync(buffer, 0, readBufferLength).ConfigureAwait(false);
                    if (bytesRead == 0)
                    {
                        continue;
                    }
                    var b = new byte[bytesRead];
                    Array.Copy(buffer, b, bytesRead);

                    DataReceived?.Invoke(this, new DeviceInterfaces.Core.CommunicationInterfaces.DataReceivedEventArgs(b));
                }
                catch (Exception ex)
                {
#if !NDEBUG && !COREDEBUG
                    Debug.WriteLine(ex.Message);
                    Debug.WriteLine(ex.StackTrace);
#endif
                    // A failed read faults the interface, unless the port is being closed.
                    lock (internalLock)
                    {
                        if (closePortTaskCompletionSource != null || this.serialPort != serialPort)
                        {
                            //Port disposed
                            break;
                        }

                        IsFaulted = true;
                    }

                    InterfaceFaulted?.Invoke(this, new InterfaceFaultedEventArgs(ex));
                    break;
                }
            }
        }

        // Responsible for writing to the port
        public async Task<bool> WriteDataAsync(byte[] data)
        {
            SerialPort localSerialPort = null;
            lock (internalLock)
            {
                localSerialPort = serialPort;
            }
            
            if (localSerialPort == null) return false;

            try
            {
                localSerialPort.Write(data, 0, data.Length);
                return true;
            }
            catch
            {
                return false;
            }
        }

#endregion

#region Workers

        // This method is kicked off when a call to open the port is made
        private static OpenOperationResult OpenPort(SerialPort serialPort)
        {
            try
            {
                serialPort.Open();
                return new OpenOperationResult(true, null);
            }
            catch (Exception ex)
            {
#if !NDEBUG && !COREDEBUG
                Debug.WriteLine(ex.Message);
                Debug.WriteLine(ex.StackTrace);
#endif
                return new OpenOperationResult(false, ex);
            }
        }

        private static CloseOperationResult ClosePort(SerialPort serialPort)
        {
            try
            {
                serialPort.Dispose();
                return new CloseOperationResult(true, null);
            }
            catch (Exception ex)
            {
                return new CloseOperationResult(false, ex);
            }
        }

        // Run asynchronously on port open call
        private async Task<OpenOperationResult> OpenInterfaceAsync(CancellationToken cancellationToken)
        {
            SerialPort serialPort;
            lock (internalLock)
            {
                serialPort = new SerialPort
                {
                    PortName = portName,
                    BaudRate = baudRate,
                    StopBits = stopBits,
                    Parity = parity,
                    DataBits = dataBits,
                    ReadTimeout = readTimeout,
                    WriteTimeout = writeTimeout,
                    Encoding = encoding,
                    RtsEnable = rtsEnabled,
                };
            }

            // TPL structure for calling a synchronous procedure (OpenPort) asynchronously
            var openPortResult = await Task
                .Run(async () =>
                {
                    try
                    {
                        OpenOperationResult openResult = OpenPort(serialPort);
                        await Task.Delay(Defines.WaitTimeAfterOpen).ConfigureAwait(false);
                        if (!serialPort.IsOpen)
                        {
                            ClosePort(serialPort); //clean up. port didn't actually open
                            return new OpenOperationResult(false, openResult.Exception);
                        }

                        return new OpenOperationResult(true, null);
                    }
                    catch (Exception ex)
                    {
                        return new OpenOperationResult(false, ex);
                    }

                })
                .ConfigureAwait(true);

            lock (internalLock)
            {
                try
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        this.serialPort = openPortResult.Success ? serialPort : null;
                        CloseInterfaceInternalAsync();
                        return new OpenOperationResult(false, new OperationCanceledException());
                    }

                    if (!openPortResult.Success)
                    {
                        return openPortResult;
                    }

                    this.serialPort = serialPort;
                    IsOpen = true;
                    IsFaulted = false;
                    Task.Run(() => { ListenAsync(serialPort); }); //reading task
                    return new OpenOperationResult(true, null);

                }
                finally
                {
                    openPortTask = null;
                    openPortCancellationTokenSource = null;
                }
            }
        }
#endregion
    }
}
