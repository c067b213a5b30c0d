/*
 * Code-behind of the install-preparation user control; its constructor only loads the matching
 * markup through InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;

namespace LaunchPortal.Views.MDTInstallation
{
    /// <summary>
    /// Interaction logic for MDTPrepareInstall_View.xaml
    /// </summary>
    public partial class MDTPrepareInstall_View : UserControl
    {
        public MDTPrepareInstall_View()
        {
            InitializeComponent();
        }
    }
}
