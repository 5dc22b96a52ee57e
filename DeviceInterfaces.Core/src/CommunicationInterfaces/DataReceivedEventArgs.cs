/*
 * Carries the bytes received from a communication interface; Data is the given array and can be
 * null.
 */
using System;
using System.Collections.Generic;

namespace DeviceInterfaces.Core.CommunicationInterfaces
{
    public class DataReceivedEventArgs : EventArgs
    {
        public DataReceivedEventArgs(byte[] data)
        {
            Data = data;
        }

        public IEnumerable<byte> Data { get; private set; }
    }
}
