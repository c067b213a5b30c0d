using Lleap.Ui.Base.Bases.UserControls;
using System.Windows;
using System.Windows.Controls;
using Lleap.EventHub.Handler.Services.LleapEventHubHandler;
using LaunchPortal.Controls;
using Box.Logger;
using ZalrevelUserControlsPublic.ComLib;
using Zalrevel.Events;
using LaunchPortal.Models;
using LaunchPortal.Definitions;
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
