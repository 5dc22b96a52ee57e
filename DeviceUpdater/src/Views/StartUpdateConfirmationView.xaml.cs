/*
 * Code-behind for the update confirmation view; it only loads the XAML content and has no logic of
 * its own.
 */
using System.Windows.Controls;

namespace DeviceUpdater.Views
{
    /// <summary>
    /// Interaction logic for StartUpdateConfirmationView.xaml
    /// </summary>
    public partial class StartUpdateConfirmationView : UserControl
    {
        public StartUpdateConfirmationView()
        {
            InitializeComponent();
        }
    }
}
