namespace DeviceUpdater.ViewModels
{
    #region usings

    using CoreResources.MVVM;

    #endregion

    /// <summary>
    ///     The view model which holds the result of the change device inteface operation.
    /// </summary>
    public class ChangeDeviceInterfaceResultViewModel : BindableBase
    {
        #region Fields

        private readonly bool success;
        private readonly string errorMessage;

        #endregion

        #region Constructors

        /// <summary>
        ///     Constructor
        /// </summary>
        public ChangeDeviceInterfaceResultViewModel()
        {
            // A parameterless instance reports failure, because success stays false, and carries
            // this placeholder message.
            errorMessage = "I am an error message";
        }

        /// <summary>
        ///     Constructor
        /// </summary>
        /// <param name="success">if set to <c>true</c> [was successful].</param>
        /// <param name="errorMessage">An error message if the operation was not successful.</param>
        public ChangeDeviceInterfaceResultViewModel(bool success, string errorMessage)
        {
            // Success and the message are independent. A successful result may still carry a
            // message, and HasErrorMessage looks only at the message.
            this.success = success;
            this.errorMessage = errorMessage;
        }

        #endregion

        #region Properties

        /// <summary>
        ///     Gets a value indicating whether the operation was successful.
        /// </summary>
        /// <value><c>true</c> if the operation was successful; otherwise, <c>false</c>.</value>
        public bool Success => success;

        /// <summary>
        ///     Gets the error message if the operation was unsuccessful.
        /// </summary>
        /// <value>The error message.</value>
        public string ErrorMessage => errorMessage;

        /// <summary>
        ///     Gets a value indicating whether this <see cref="ChangeDeviceInterfaceResultViewModel" /> has an error message.
        /// </summary>
        /// <value><c>true</c> if this instance has an error message; otherwise, <c>false</c>.</value>
        public bool HasErrorMessage =>
            !string.IsNullOrEmpty(errorMessage);

        #endregion
    }
}
