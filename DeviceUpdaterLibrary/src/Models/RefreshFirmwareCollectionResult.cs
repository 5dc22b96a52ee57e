/*
 * Immutable outcome of refreshing the list of available firmware. Besides Success, it holds an
 * Error category and an Exception for failures, the firmware entries found, and the entry singled
 * out as recommended. All of these are set only in the constructor.
 */
using System;
using System.Collections.Generic;

namespace DeviceUpdaterLibrary.Models
{
    public class RefreshFirmwareCollectionResult
    {
        public RefreshFirmwareCollectionResult(
            bool success,
            RefreshResultError error,
            Exception exception,
            IEnumerable<FirmwareInformation> firmwareCollection,
            FirmwareInformation recommendedFirmware
        )
        {
            Success = success;
            Error = error;
            Exception = exception;
            FirmwareCollection = firmwareCollection;
            RecommendedFirmware = recommendedFirmware;
        }

        public bool Success { get; private set; }
        public RefreshResultError Error { get; private set; }
        public Exception Exception { get; private set; }
        public IEnumerable<FirmwareInformation> FirmwareCollection { get; private set; }
        public FirmwareInformation RecommendedFirmware { get; private set; }
    }
}
