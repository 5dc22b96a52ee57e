using System.Windows.Controls;

namespace DeviceUpdater.Views
{
    /// <summary>
    /// Interaction logic for StatusBarView.xaml
    /// </summary>
    public partial class StatusBarView : UserControl
    {
        public StatusBarView()
        {
            // The layout and bindings come entirely from the XAML. There is no logic here.
            InitializeComponent();
        }
    }
}
