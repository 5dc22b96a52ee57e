/*
 * Holds the outcome of one firmware update attempt: success, error code, optional device-specific
 * error object, log text and drive letter. The constructor sets every value, and the private
 * setters keep callers from changing them later.
 */
using DeviceUpdaterLibrary.Interfaces;

namespace DeviceUpdaterLibrary.Models
{
    /// <summary>
    /// Outcome of an update; CanRestart tells the caller whether another attempt may be made.
    /// </summary>
    public class UpdateFirmwareResult
    {
        /// <summary>
        /// Only success and errorState are required; an omitted canRestart defaults to true, so a
        /// result allows a restart unless the caller says otherwise.
        /// </summary>
        public UpdateFirmwareResult(bool success, Defines.UpdaterError errorState, bool canRestart = true, string logMessage = null, object internalErrorState = null, string driveLetter = null)
        {
            Success = success;
            ErrorState = errorState;
            InternalErrorState = internalErrorState;
            LogMessage = logMessage;
            DriveLetter = driveLetter;
            CanRestart = canRestart;
        }

        public bool Success { get; private set; }
        public string LogMessage { get; private set; }
        public string DriveLetter { get; private set; }
        public bool CanRestart { get; private set; }
        public Defines.UpdaterError ErrorState { get; private set; }
        public object InternalErrorState { get; private set; }
    }
}
