/*
 * Code-behind for a user control whose constructor only loads the XAML layout; it adds no
 * behaviour.
 */
using System.Windows;
using System.Windows.Controls;

namespace LaunchPortal.Views.MDTInstallation
{
    /// <summary>
    /// Interaction logic for MDTInstallingDone_View.xaml
    /// </summary>
    public partial class MDTInstallingDone_View : UserControl
    {
        public MDTInstallingDone_View()
        {
            InitializeComponent();
        }
    }
}
