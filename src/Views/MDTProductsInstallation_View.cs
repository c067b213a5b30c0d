/*
 * Code-behind for a view derived from LleapBaseSpecialIotUserControl. Its constructor only loads
 * the XAML layout, and it adds no handlers of its own.
 */
using Lleap.Ui.Base.Bases.UserControls;
using System.Windows;
using System.Windows.Controls;
using Lleap.EventHub.Handler.Services.LleapEventHubHandler;
using Zalrevel.Events;
using UnifiedTools;

namespace LaunchPortal.Views
{
    /// <summary>
    /// Interaction logic for MDTProductsInstallation_View.xaml
    /// </summary>
    public partial class MDTProductsInstallation_View : LleapBaseSpecialIotUserControl
    {
        public MDTProductsInstallation_View()
        {
            InitializeComponent();
        }
    }
}
