/*
 * Code-behind that gives the registration window a view model built around the window itself.
 */
using System.Windows;
using LaunchPortal.ViewModels;

namespace LaunchPortal.Views
{
    public partial class RegisterWindow : Window
    {
        public RegisterWindow()
        {
            InitializeComponent();
            DataContext = new RegisterWindow_ViewModel(this);
        }
    }
}
