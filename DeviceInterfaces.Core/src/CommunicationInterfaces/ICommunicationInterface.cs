/*
 * Byte-stream link to a device that opens and closes asynchronously and writes bytes, reporting
 * success as a bool (the bootloader interface treats false as IOError). It raises DataReceived
 * with incoming bytes and InterfaceFaulted with an optional exception.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;


namespace DeviceInterfaces.Core.CommunicationInterfaces
{
    public interface ICommunicationInterface : IDisposable, INotifyPropertyChanged
    {
        string Identifier { get; }

        bool IsBusy { get; }

        bool IsFaulted { get; }

        bool IsOpen { get; }

        event EventHandler<DataReceivedEventArgs> DataReceived;

        event EventHandler<InterfaceFaultedEventArgs> InterfaceFaulted;

        Task<OpenOperationResult> OpenInterfaceAsync();

        Task<CloseOperationResult> CloseInterfaceAsync();

        Task<bool> WriteDataAsync(byte[] data);
    }
}
