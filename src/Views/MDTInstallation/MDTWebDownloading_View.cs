/*
 * Code-behind of the download-progress user control; its constructor only loads the matching
 * markup through InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;

namespace LaunchPortal.Views.MDTInstallation
{
    /// <summary>
    /// Interaction logic for MDTWebDownloading_View.xaml
    /// </summary>
    public partial class MDTWebDownloading_View : UserControl
    {
        public MDTWebDownloading_View()
        {
            InitializeComponent();
        }
    }
}
