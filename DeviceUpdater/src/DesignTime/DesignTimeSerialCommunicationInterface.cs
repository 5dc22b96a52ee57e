/*
 * Serial communication interface with no port behind it. Status properties are plain settable
 * values, event subscriptions are dropped, and every open, write and close call finishes at once
 * with a default or false result.
 */
using DeviceInterfaces.Core.CommunicationInterfaces;
using System;
using System.ComponentModel;
using System.Threading.Tasks;

namespace DeviceUpdater.DesignTime
{
    public class DesignTimeSerialCommunicationInterface : ICommunicationInterface
    {
        #region ICommunicationInterface

        public string Identifier
        {
            get;
            set;
        }

        public bool IsBusy
        {
            get;
            set;
        }

        public bool IsFaulted
        {
            get;
            set;
        }

        public bool IsOpen
        {
            get;
            set;
        }

        /// <summary>
        /// The empty add and remove accessors throw every handler away, so this event and the two
        /// below can never fire, and unsubscribing is always a no-op.
        /// </summary>
        public event EventHandler<DataReceivedEventArgs> DataReceived
        {
            add
            { }
            remove
            { }
        }

        public event EventHandler<InterfaceFaultedEventArgs> InterfaceFaulted
        {
            add
            { }
            remove
            { }
        }

        public event PropertyChangedEventHandler PropertyChanged
        {
            add
            { }
            remove
            { }
        }

        public void CloseInterface()
        {
        }

        /// <summary>
        /// Follows the standard dispose pattern even though nothing is released, so a subclass can
        /// override Dispose(bool) to free its own resources.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }

        public Task<OpenOperationResult> OpenInterfaceAsync()
        {
            return Task.FromResult(default(OpenOperationResult));
        }

        /// <summary>
        /// Always reports the write as failed (false) without looking at the data, which may even
        /// be null.
        /// </summary>
        public Task<bool> WriteDataAsync(byte[] data)
        {
            return Task.FromResult(false);
        }

        public Task<CloseOperationResult> CloseInterfaceAsync()
        {
            return Task.FromResult(default(CloseOperationResult));
        }

        #endregion
    }
}
