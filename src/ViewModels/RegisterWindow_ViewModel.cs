using System.Windows;

namespace LaunchPortal.ViewModels
{
    /// <summary>
    /// View model of the (empty) registration window: it holds the window it is given.
    /// </summary>
    public class RegisterWindow_ViewModel : ViewModelBase
    {
        private readonly Window _window;

        public RegisterWindow_ViewModel(Window window)
        {
            _window = window;
        }
    }
}
