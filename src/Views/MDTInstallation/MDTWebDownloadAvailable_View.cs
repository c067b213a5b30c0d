/*
 * Code-behind for a view whose two clickable grids record a choice on the bound
 * UpdatesEditor_ViewModel. Each handler first passes the click to the base control's
 * LocalClickEventHandler, then sets one flag on ProductsInstallationData. The top grid sets
 * MDTInstallLocalVersion and the bottom grid sets MDTDownloadWebVersion.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Lleap.Ui.Base.Bases.UserControls;
using LaunchPortal.ViewModels;

namespace LaunchPortal.Views.MDTInstallation
{
    /// <summary>
    /// Interaction logic for MDTWebDownloadAvailable_View.xaml
    /// </summary>
    public partial class MDTWebDownloadAvailable_View : LleapBaseSpecialIotUserControl
    {
        public MDTWebDownloadAvailable_View()
        {
            InitializeComponent();
        }

        private void _clickGridTop_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            LocalClickEventHandler(sender, e);

            // The view model is read from the sender's DataContext; if it is not an
            // UpdatesEditor_ViewModel, no flag is set.
            var updatesEditor = ((sender as FrameworkElement).DataContext as UpdatesEditor_ViewModel);
            if (updatesEditor != null)
            {
                // The flag is only ever set to true here, and the other grid's flag is left as it
                // is.
                updatesEditor.ProductsInstallationData.MDTInstallLocalVersion = true;
            }
        }

        private void _clickGridBottom_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            LocalClickEventHandler(sender, e);

            var updatesEditor = ((sender as FrameworkElement).DataContext as UpdatesEditor_ViewModel);
            if (updatesEditor != null)
            {
                updatesEditor.ProductsInstallationData.MDTDownloadWebVersion = true;
            }
        }


    }
}
