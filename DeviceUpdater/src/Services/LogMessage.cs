/*
 * Immutable log entry that pairs a timestamp with its message text.
 */
using CoreResources.MVVM;
using System;

namespace DeviceUpdater.Services
{
    public class LogMessage : BindableBase
    {
        /// <summary>
        /// Meant only for the designer; at run time outside design mode it throws
        /// NotImplementedException.
        /// </summary>
        public LogMessage()
        {
            if (!IsInDesignMode)
            {
                throw new NotImplementedException();
            }
        }

        public LogMessage(DateTime timestamp, string message)
        {
            Timestamp = timestamp;
            Message = message;
        }

        public DateTime Timestamp { get; }

        public string Message { get; }
    }
}
