using System.Windows;
using CoreResources.MVVM;

namespace DeviceUpdater.ViewModels
{
    /// <summary>
    /// Defines the <see cref="StartUpdateConfirmationViewModel" />
    /// </summary>
    public class StartUpdateConfirmationViewModel : BindableBase
    {
        #region Fields

        /// <summary>
        /// Stays false unless ConfirmCommand runs, so closing the window any other way reads as not
        /// confirmed.
        /// </summary>
        private bool confirmed;

        /// <summary>
        /// Both warnings default to shown when the parameterless constructor is used.
        /// </summary>
        private bool showDoNotRemoveWarning = true;

        private bool showSwitchToCdcWarning = true;

        private RelayCommand confirmCommand;
        private RelayCommand cancelCommand;

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="StartUpdateConfirmationViewModel"/> class.
        /// </summary>
        public StartUpdateConfirmationViewModel()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="StartUpdateConfirmationViewModel"/> class.
        /// </summary>
        /// <param name="showDoNotRemoveWarning">The showDoNotRemoveWarning<see cref="bool"/></param>
        /// <param name="showSwitchToCdcWarning">The showSwitchToCdcWarning<see cref="bool"/></param>
        public StartUpdateConfirmationViewModel(bool showDoNotRemoveWarning, bool showSwitchToCdcWarning)
            : base()
        {
            this.showDoNotRemoveWarning = showDoNotRemoveWarning;
            this.showSwitchToCdcWarning = showSwitchToCdcWarning;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets a value indicating whether Confirmed
        /// </summary>
        public bool Confirmed
        {
            get => this.confirmed;
            private set => this.SetProperty(ref this.confirmed, value);
        }

        /// <summary>
        /// Gets a value indicating whether ShowDoNotRemoveWarning
        /// </summary>
        public bool ShowDoNotRemoveWarning
        {
            get => this.showDoNotRemoveWarning;
            private set => this.SetProperty(ref this.showDoNotRemoveWarning, value);
        }

        /// <summary>
        /// Gets a value indicating whether ShowSwitchToCdcWarning
        /// </summary>
        public bool ShowSwitchToCdcWarning
        {
            get => this.showSwitchToCdcWarning;
            private set => this.SetProperty(ref this.showSwitchToCdcWarning, value);
        }

        /// <summary>
        /// Gets the ConfirmCommand
        /// </summary>
        public RelayCommand ConfirmCommand
        {
            get
            {
                // Created once on first access and reused, so bindings always see the same command
                // instance.
                return this.confirmCommand ?? (this.confirmCommand = new RelayCommand(o =>
                {
                    // Set before the window closes so a caller reading Confirmed after the dialog
                    // returns sees the final value.
                    this.Confirmed = true;
                    (o as Window)?.Close();
                }));
            }
        }

        /// <summary>
        /// Gets the CancelCommand.
        /// </summary>
        public RelayCommand CancelCommand
        {
            get
            {
                return this.cancelCommand ?? (this.cancelCommand = new RelayCommand(o =>
                {
                    // The command parameter is expected to be the hosting window; any other value
                    // only sets the flag and leaves the window open.
                    this.Confirmed = false;
                    (o as Window)?.Close();
                }));
            }
        }

        #endregion
    }
}
