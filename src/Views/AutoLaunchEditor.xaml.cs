/*
 * Makes the monitor radio buttons act as toggles. A second left click on the checked one clears
 * it, and a right click clears it as well. Two fields remember, by display name, which radio was
 * clicked last and whether it ended up checked. Loaded seeds them from the monitor node that is
 * set to launch at startup.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Linq;

using LaunchPortal.ViewModels;
using LaunchPortal.Nodes;
using Lleap.EventHub.Handler.Services.LleapEventHubHandler;
using UnifiedTools;

namespace LaunchPortal.Views
{
    /// <summary>
    /// Interaction logic for AutoLaunchEditor.xaml
    /// </summary>
    public partial class AutoLaunchEditor : Lleap.Ui.Base.Bases.UserControls.LleapBaseSpecialIotUserControl
    {
        /// <summary>
        /// Radios are told apart only by DisplayName, so two nodes with the same name count as one
        /// radio.
        /// </summary>
        private string lastClickedRadio;
        private bool lastClickedWasChecked;

        public AutoLaunchEditor()
        {
            InitializeComponent();
        }

        private void RadioButton_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            var radioButton = sender as RadioButton;
            radioButton.IsChecked = false;
            lastClickedRadio = (radioButton.DataContext as Node_ViewModel)?.NodeData?.DisplayName ?? "";
            lastClickedWasChecked = false;
        }

        private void MonitorSelection_Click(object sender, RoutedEventArgs e)
        {
            RadioButton radioButton = sender as RadioButton;
            if (radioButton == null) { return; }

            var currentClickRadio = (radioButton.DataContext as Node_ViewModel)?.NodeData?.DisplayName;
            // Example: after Loaded, A is recorded as checked. Clicking A gives uncheckRadio =
            // true, so A is cleared and lastClickedWasChecked becomes false. A third click checks
            // A again.
            var uncheckRadio = (currentClickRadio == lastClickedRadio) && lastClickedWasChecked;
            lastClickedRadio = currentClickRadio;

            // Runs before the uncheck, so it handles the click as a normal selection.
            LocalClickEventHandler(sender, e);

            if (uncheckRadio)
            {
                radioButton.IsChecked = false;
            }

            // A null IsChecked counts as checked.
            lastClickedWasChecked = radioButton.IsChecked ?? true;
        }

        private void AutoLaunchEditor_Loaded(object sender, RoutedEventArgs e)
        {
            if (!(DataContext is AutoLaunchEditor_ViewModel viewModel)) { return; }

            var launchingMonitor = viewModel.Nodes.FirstOrDefault(node => node.IsPMType && node.NodeData.LaunchOnStartup == NodeData.LaunchOnStartupEnum.LaunchAtStartup);

            if (launchingMonitor != null)
            {
                lastClickedRadio = launchingMonitor.NodeData?.DisplayName ?? "";
                lastClickedWasChecked = true;
            }
        }
    }
}
