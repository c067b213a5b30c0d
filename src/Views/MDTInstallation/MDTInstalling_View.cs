/*
 * Code-behind of an installation-step user control; its constructor only loads the matching markup
 * through InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;

namespace LaunchPortal.Views.MDTInstallation
{
    /// <summary>
    /// Interaction logic for MDTInstalling_View.xaml
    /// </summary>
    public partial class MDTInstalling_View : UserControl
    {
        public MDTInstalling_View()
        {
            InitializeComponent();
        }
    }
}
