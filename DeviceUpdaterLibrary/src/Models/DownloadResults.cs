/*
 * Immutable result objects for download operations: each holds a Success flag and the Exception
 * reported as the cause of a failure. The string variant also holds the downloaded text as Value,
 * and all properties are set only in the constructor.
 */
using System;


namespace DeviceUpdaterLibrary.Models
{
    public class DownloadStringResult
    {
        public DownloadStringResult(bool success, string value, Exception exception)
        {
            Success = success;
            Value = value;
            Exception = exception;
        }

        public bool Success { get; private set; }
        public string Value { get; private set; }
        public Exception Exception { get; private set; }
    }

    public class DownloadFileResult
    {
        public DownloadFileResult(bool success, Exception exception)
        {
            Success = success;
            Exception = exception;
        }

        public bool Success { get; private set; }
        public Exception Exception { get; private set; }
    }
}
