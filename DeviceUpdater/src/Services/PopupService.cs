/*
 * Opens popup windows whose content is a bindable view model, wrapped in a PopupViewModel together
 * with a title. CustomPopupWindowType can swap the window class, and the owner can be given per
 * call or once through DefaultOwner. Modal popups send a mediator notification on opening and
 * another on closing.
 */
using CoreResources.MVVM;
using DeviceUpdater.ViewModels;
using DeviceUpdater.Views;
using System;
using System.Windows;

namespace DeviceUpdater.Services
{
    public static class PopupService
    {
        #region Fields

        private static Type customPopupWindowType;

        public static readonly string MEDIATOR_POPUP_DISPLAYED = "POPUP_SERVICE_POPUP_DISPLAYED";
        public static readonly string MEDIATOR_POPUP_CLOSED = "POPUP_SERVICE_POPUP_CLOSED";

        #endregion

        #region Public methods

        public static void ShowCustomPopup(string title, BindableBase content, Window owner = null, bool showDialog = true)
        {
            Window window;
            if (CustomPopupWindowType != null)
            {
                // The type needs a public parameterless constructor for Activator.CreateInstance.
                window = Activator.CreateInstance(CustomPopupWindowType) as Window;
            }
            else
            {
                window = new PopupView();
            }

            PopupViewModel viewModel = new PopupViewModel(title, content);
            window.DataContext = viewModel;

            // An owner passed to the call wins over DefaultOwner; with neither, the window has no
            // owner.
            if (owner != null)
            {
                window.Owner = owner;
            }
            else if (DefaultOwner != null)
            {
                window.Owner = DefaultOwner;
            }

            if (showDialog)
            {
                // ShowDialog blocks until the window closes, so the closed notification comes
                // after the user dismisses it. Modeless popups send neither notification.
                Mediator.NotifyColleagues(MEDIATOR_POPUP_DISPLAYED, null);
                window.ShowDialog();
                Mediator.NotifyColleagues(MEDIATOR_POPUP_CLOSED, null);
            }
            else
            {
                window.Show();
            }
        }

        #endregion

        #region Public properties

        public static Type CustomPopupWindowType
        {
            get
            {
                return customPopupWindowType;
            }
            set
            {
                // A type that does not derive from Window is ignored and the old value stays.
                // Window itself is also rejected, because IsSubclassOf is false for the same type.
                // Null restores the default PopupView.
                if (value != null && !value.IsSubclassOf(typeof(Window)))
                {
                    return;
                }

                customPopupWindowType = value;
            }
        }

        public static Window DefaultOwner { get; set; }

        #endregion
    }
}
