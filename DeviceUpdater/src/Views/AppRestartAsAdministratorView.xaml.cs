using CoreResources.MVVM;
using System.Windows.Controls;

namespace DeviceUpdater.Views
{
    #region usings

    using System.Windows;

    #endregion

    /// <summary>
    ///     Interaction logic for AppRestartAsAdministratorView.xaml
    /// </summary>
    public partial class AppRestartAsAdministratorView : UserControl
    {
        #region Constructors

        /// <summary>
        ///     Constructor
        /// </summary>
        public AppRestartAsAdministratorView()
        {
            InitializeComponent();
        }

        #endregion

        #region Methods

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // The DeviceManagementViewModel's handler restarts the app only while no device is
            // updating.
            Mediator.NotifyColleagues(ViewModels.DeviceManagementViewModel.RequestRestartAsAdministratorMediatorMessage, null);
        }

        #endregion
    }
}
