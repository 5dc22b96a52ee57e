using System.Windows;

namespace DeviceUpdater.Views
{
    /// <summary>
    /// Interaction logic for PopupView.xaml: the window PopupService shows, bound to a PopupViewModel.
    /// </summary>
    public partial class PopupView : Window
    {
        public PopupView()
        {
            InitializeComponent();
        }
    }
}
