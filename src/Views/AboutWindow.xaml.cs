/*
 * Window whose DataContext is a new AboutViewModel, set before InitializeComponent so bindings
 * find it at once.
 */
using System.Windows;

namespace LaunchPortal.Views
{
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            this.DataContext = new ViewModels.AboutViewModel();
            InitializeComponent();
        }
    }
}
