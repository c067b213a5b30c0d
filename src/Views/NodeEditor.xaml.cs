/*
 * User control whose code only loads its XAML. Its behaviour comes from the XAML and the
 * DataContext it is given.
 */
using System.Windows;
using System.Windows.Threading;
using System.Windows.Controls;

using LaunchPortal.ViewModels;
using LaunchPortal.Nodes;
using Lleap.EventHub.Handler.Services.LleapEventHubHandler;

namespace LaunchPortal.Views
{
    /// <summary>
    /// Interaction logic for NodeEditor.xaml
    /// </summary>
    public partial class NodeEditor : Lleap.Ui.Base.Bases.UserControls.LleapBaseSpecialIotUserControl
    {
        public NodeEditor()
        {
            InitializeComponent();
        }
    }
}
