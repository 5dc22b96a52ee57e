/*
 * Code-behind for the shell view; it starts the software version check once the control has
 * loaded.
 */
using System.Windows;
using System.Windows.Controls;
using DeviceUpdater.ViewModels;


namespace DeviceUpdater.Views
{
    /// <summary>
    /// Interaction logic for ShellView.xaml
    /// </summary>
    public partial class ShellView : UserControl
    {
        public ShellView()
        {
            InitializeComponent();
            // Runs on Loaded instead of in the constructor, so the check happens once the view is
            // laid out and rendered.
            Loaded += ShellView_Loaded;
        }

        private void ShellView_Loaded(object sender, RoutedEventArgs e)
        {
            ShellViewModel.CheckSoftwareVersion();
        }
    }
}
