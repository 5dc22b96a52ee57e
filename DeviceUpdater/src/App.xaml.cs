/*
 * Builds the main window from the shell view at startup. When the restart message arrives through
 * the mediator, it starts the program's own executable again through the privileges service. This
 * instance shuts down only if that call reports success.
 */
using System.Diagnostics;
using System.Windows;
using CoreResources.MVVM;
using CoreResources.Services;
using DeviceUpdater.Resources.Localization;
using DeviceUpdater.Services;
using DeviceUpdater.Views;

namespace DeviceUpdater
{
    /// <summary>
    /// Opens the main window with the shell and restarts the program as administrator on request.
    /// </summary>
    public partial class App : Application
    {
        public const string RestartAsAdministratorMediatorMessage = "RestartAsAdministratorMediatorMessage";

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            Mediator.Register(RestartAsAdministratorMediatorMessage, o => RestartAsAdministrator());

            var mainWindow = new Window
            {
                Title = StringResources.ApplicationTitle,
                Content = new ShellView(),
                Width = 900,
                Height = 700
            };
            MainWindow = mainWindow;
            PopupService.DefaultOwner = mainWindow;
            mainWindow.Show();
        }

        private void RestartAsAdministrator()
        {
            // MainModule.FileName is the path of this process's executable, so the same program is
            // started. If the call returns false, this instance keeps running.
            if (UserPrivilegesService.RunElevated(Process.GetCurrentProcess().MainModule.FileName))
            {
                Shutdown();
            }
        }
    }
}
