/*
 * Carries the outcome of a keyboard layout change into a result popup. The success flag and error
 * text are fixed at construction. RebootNow is the only writable value, and the caller reads it
 * after the popup to decide whether to reset the device.
 */
using CoreResources.MVVM;

namespace DeviceUpdater.ViewModels
{
    public class ChangeKeyboardLayoutResultViewModel : BindableBase
    {
        private readonly bool success;
        private readonly string errorMessage;
        private bool rebootNow;

        #region Constructor
        /// <summary>
        /// The parameterless form fills fixed sample values: Success is true and the message is
        /// non-empty.
        /// </summary>
        public ChangeKeyboardLayoutResultViewModel()
        {
            success = true;
            errorMessage = "I am an error message";
        }

        public ChangeKeyboardLayoutResultViewModel(bool success, string errorMessage)
        {
            this.success = success;
            this.errorMessage = errorMessage;
        }
        #endregion

        #region Properties
        public bool Success
        {
            get
            {
                return success;
            }
        }

        public string ErrorMessage
        {
            get
            {
                return errorMessage;
            }
        }

        public bool HasErrorMessage
        {
            get
            {
                // True for any non-empty text; null or "" gives false.
                return !string.IsNullOrEmpty(errorMessage);
            }
        }

        public bool RebootNow
        {
            get
            {
                return rebootNow;
            }
            set
            {
                // SetProperty raises change notification, so a view bound two-way can set this
                // from the popup.
                SetProperty(ref rebootNow, value);
            }
        }
        #endregion
    }
}
