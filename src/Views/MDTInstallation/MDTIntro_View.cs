/*
 * Code-behind for a user control that does nothing beyond loading its XAML layout.
 */
using System.Windows;
using System.Windows.Controls;

namespace LaunchPortal.Views.MDTInstallation
{
    /// <summary>
    /// Interaction logic for MDTIntro_View.xaml
    /// </summary>
    public partial class MDTIntro_View : UserControl
    {
        public MDTIntro_View()
        {
            InitializeComponent();
        }
    }
}
