/*
 * Backs a dialog that offers to restart the app with administrator rights. Confirm broadcasts a
 * restart request through Mediator and then closes the dialog, while Cancel only closes it. Both
 * commands expect the dialog's Window as their parameter and are each created once, on first
 * access.
 */
using CoreResources.MVVM;
using System.Windows;

namespace DeviceUpdater.ViewModels
{
    public class AppRestartAsAdministratorViewModel : BindableBase
    {
        private RelayCommand confirmCommand;
        private RelayCommand cancelCommand;

        #region Commands
        public RelayCommand ConfirmCommand
        {
            get
            {
                if (confirmCommand == null)
                {
                    confirmCommand = new RelayCommand(o =>
                    {
                        // The message is sent with a null payload, before the window is closed;
                        // whichever colleague listens for it performs the restart.
                        Mediator.NotifyColleagues(DeviceManagementViewModel.RequestRestartAsAdministratorMediatorMessage, null);
                        (o as Window)?.Close();
                    });
                }
                return confirmCommand;
            }
        }

        public RelayCommand CancelCommand
        {
            get
            {
                if (cancelCommand == null)
                {
                    cancelCommand = new RelayCommand(o =>
                    {
                        (o as Window)?.Close();
                    });
                }
                return cancelCommand;
            }
        }
        #endregion
    }
}
