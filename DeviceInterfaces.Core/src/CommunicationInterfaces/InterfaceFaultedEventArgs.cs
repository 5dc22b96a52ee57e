/*
 * Event data for a faulted interface, carrying the causing exception or null.
 */
using System;

namespace DeviceInterfaces.Core.CommunicationInterfaces
{
    public class InterfaceFaultedEventArgs : EventArgs
    {
        public InterfaceFaultedEventArgs(Exception exception = null)
        {
            Exception = exception;
        }

        public Exception Exception { get; private set; }
    }
}
