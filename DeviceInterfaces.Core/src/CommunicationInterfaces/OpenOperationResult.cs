/*
 * Result of opening a communication interface: whether it succeeded, plus the exception if one was
 * given; both are fixed at construction.
 */
using System;

namespace DeviceInterfaces.Core.CommunicationInterfaces
{
    public class OpenOperationResult
    {
        public OpenOperationResult(bool success, Exception exception = null)
        {
            Success = success;
            Exception = exception;
        }

        public bool Success { get; private set; }

        public Exception Exception { get; private set; }
    }
}
