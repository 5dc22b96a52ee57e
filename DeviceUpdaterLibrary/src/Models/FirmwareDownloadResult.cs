/*
 * Immutable outcome of a firmware download: FilePath is the verified local file on success and
 * null on failure, when Exception holds what was reported as the cause.
 */
using System;


namespace DeviceUpdaterLibrary.Models
{
    public class FirmwareDownloadResult
    {
        public FirmwareDownloadResult(bool success, Exception exception, string filePath)
        {
            Success = success;
            Exception = exception;
            FilePath = filePath;
        }

        public string FilePath { get; private set; }
        public bool Success { get; private set; }
        public Exception Exception { get; private set; }
    }
}
