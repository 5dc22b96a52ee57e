/*
 * Pairs a popup window title with the view model shown inside it. Both are fixed at construction,
 * and the parameterless form leaves both null.
 */
using CoreResources.MVVM;

namespace DeviceUpdater.ViewModels
{
    public class PopupViewModel : BindableBase
    {
        public PopupViewModel() : this(null, null)
        {
        }

        public PopupViewModel(string title, BindableBase content)
        {
            Title = title;
            Content = content;
        }

        public string Title { get; }

        public BindableBase Content { get; }        
    }
}
