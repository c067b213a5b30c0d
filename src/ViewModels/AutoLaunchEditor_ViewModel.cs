/*
 * Backs an editor for choosing which nodes start at launch and which installed products connect
 * automatically to the simulator. OnShow rebuilds both lists. It makes one
 * ApplicationAutoConnectToSimulator per installed product from a fixed set, loads DataStorage from
 * the handler and refills Nodes through UpdateVisibility(true). Every list entry has its
 * PropertyChanged wired to SaveModifications, so any toggle writes the settings and every registry
 * flag at once. Old subscriptions are removed before the lists are rebuilt, so replaced entries
 * stop saving. UpdateVisibility reads DataStorage, so OnShow must run before OnCheck.
 */
using LaunchPortal.Nodes;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Forms;

using UnifiedTools;
using static UnifiedTools.InstallationManager;

using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;

namespace LaunchPortal.ViewModels
{
    public class AutoLaunchEditor_ViewModel : Editor_ViewModel
    {
        #region Properties

        public NodeDataStorage DataStorage { get; set; }
        public bool AutoLaunchAppsAvailable { get; set; }
        public bool IsAutoLaunched { get; set; }
        public Command OKCommand { get; set; }
        public Command CheckedCommand { get; set; }
        public List<ApplicationAutoConnectToSimulator> SimulatorUsingApps { get; set; }
        /// <summary>
        /// False until OnShow finds at least one installed product, because the constructor starts
        /// the list empty.
        /// </summary>
        public bool IsAnyAutoConnectingInstalled => SimulatorUsingApps != null && SimulatorUsingApps.Count > 0;
        public ObservableCollection<Node_ViewModel> Nodes { get; set; }
        #endregion

        public AutoLaunchEditor_ViewModel()
        {
            // Construction errors are shown in a message box instead of being thrown to the
            // caller.
            try
            {
                Name = Properties.Resources.AutoLaunchEditor_Title;

                IsAutoLaunched = false;

                OKCommand = new Command(() => true, OnOkButtonClick);
                CheckedCommand = new Command(() => true, OnCheck);

                Nodes = new ObservableCollection<Node_ViewModel>();
                Width = 500;

                SimulatorUsingApps = new List<ApplicationAutoConnectToSimulator>();
            }
            catch(Exception e)
            {
                MessageBox.Show(e.ToString());
            }
        }

        /// <summary>
        /// Only closes the window, because every change has already been saved as it happened.
        /// </summary>
        public void OnOkButtonClick(object o)
        {
            Window.Close();
        }

        /// <summary>
        /// Saves first and then recomputes the flags with addNodes false, so Nodes keeps its
        /// current entries.
        /// </summary>
        public void OnCheck(object o)
        {
            SaveModifications();
            UpdateVisibility(false);
        }

        /// <summary>
        /// Recomputes AutoLaunchAppsAvailable from the settings; with addNodes true it also fills
        /// Nodes, each node once.
        /// </summary>
        private void UpdateVisibility(bool addNodes = false)
        {
            // Starts false and turns true as soon as any node qualifies, so a settings list with
            // no qualifying node leaves it false.
            AutoLaunchAppsAvailable = false;
            if (_handler != null)
            {
                // A node matching more than one source is added to Nodes once (AddToNodes skips it
                // the second time).
                foreach (var node in _handler.GetSettings().Nodes)
                {
                    // A node qualifies through a valid enabled version whose product is installed,
                    // through any installed installer, or by being an external application, and in
                    // each case only if launch at startup is allowed. The break stops after the
                    // first match in each inner loop.
                    if (node.EnabledProductVersion != null)
                    {
                        foreach (var version in node.EnabledProductVersion)
                        {
                            if (version.IsValid())
                            {
                                if (InstallationManager.Instance.GetInstallation(version.Product).Installed
                                    && node.LaunchOnStartup != NodeData.LaunchOnStartupEnum.LaunchAtStartupNotAllowed)
                                {
                                    if (addNodes)
                                    { 
                                        AddToNodes(node);
                                    }
                                
                                    AutoLaunchAppsAvailable = true;
                                    break;
                                }
                            }
                        }
                    }

                    if (node.Installers != null)
                    {
                        foreach (var installer in node.Installers)
                        {
                            if (InstallationManager.Instance.GetInstallation(installer).Installed
                                && node.LaunchOnStartup != NodeData.LaunchOnStartupEnum.LaunchAtStartupNotAllowed)
                            {
                                if (addNodes)
                                {
                                    AddToNodes(node);
                                }
                                AutoLaunchAppsAvailable = true;
                                break;
                            }
                        }
                    }

                    // External applications count even when none of their products are installed.
                    if (node.IsExternalApplication && node.LaunchOnStartup != NodeData.LaunchOnStartupEnum.LaunchAtStartupNotAllowed)
                    {
                        if (addNodes)
                        {
                            AddToNodes(node);
                        }
                        AutoLaunchAppsAvailable = true;
                    }
                }
            }

            OnPropertyChanged(nameof(AutoLaunchAppsAvailable));
            // Resynchronises the checkbox from the stored settings; this throws if DataStorage has
            // not been loaded.
            IsAutoLaunched = DataStorage.StartupSettings.LaunchLSHAtStartup;
            OnPropertyChanged(nameof(IsAutoLaunched));
        }

        private void AddToNodes(NodeData data)
        {
            // A node already wrapped in a view model is skipped, so it is shown only once and
            // SaveModifications is subscribed only once.
            if (Nodes.Any(n => n.NodeData == data))
            {
                return;
            }

            // Any property change on the node, such as its startup choice, saves the whole
            // settings object.
            data.PropertyChanged += SaveModifications;

            Nodes.Add(new Node_ViewModel(data));
        }


        public override void OnShow()
        {
            try
            {
                Window.SizeToContent = System.Windows.SizeToContent.Height;

                // Unsubscribes the previous entries before the list is replaced; otherwise those
                // discarded objects would still trigger saves.
                SimulatorUsingApps.ForEach(x => x.PropertyChanged -= SaveModifications);
                SimulatorUsingApps = new List<ApplicationAutoConnectToSimulator>();

                var appsTouse = new List<InstallationEnum>()
                {
                    InstallationEnum.VISUALStudio,
                    InstallationEnum.VISUALStudio17
                };

                foreach (var app in appsTouse)
                {
                    var installation = InstallationManager.Instance.GetInstallation(app);
                    if (installation != null && installation.Installed)
                    {
                        // The constructor sets Value before the subscription is added, so reading
                        // the registry does not cause a save.
                        AddToSimulatorUsings(new ApplicationAutoConnectToSimulator(app));
                    }
                }

                // The list was replaced rather than changed, so bindings are told about it
                // explicitly.
                this.OnPropertyChanged(() => SimulatorUsingApps);
                this.OnPropertyChanged(() => IsAnyAutoConnectingInstalled);

                // DataStorage must be loaded here, before UpdateVisibility reads it.
                DataStorage = _handler.GetSettings();

                IsAutoLaunched = DataStorage.StartupSettings.LaunchLSHAtStartup;

                // ClearNodes removes the old handlers, so showing the editor again does not stack
                // up subscriptions.
                ClearNodes();
                UpdateVisibility(true);
            }
            catch (Exception e)
            {
                MessageBox.Show(e.ToString());
            }
        }

        private void AddToSimulatorUsings(ApplicationAutoConnectToSimulator applicationAutoConnectToSimulator)
        {
            applicationAutoConnectToSimulator.PropertyChanged += SaveModifications;

            SimulatorUsingApps.Add(applicationAutoConnectToSimulator);
        }

        private void ClearNodes()
        {
            foreach (var node in Nodes)
            {
                node.NodeData.PropertyChanged -= SaveModifications;
            }

            Nodes.Clear();
        }
        /// <summary>
        /// The default parameters let this serve as a PropertyChanged handler and also be called
        /// directly. Each call rewrites every product's entry as the negation of its Value, not
        /// only the entry that changed; for example, Value true is stored as "False".
        /// </summary>
        public void SaveModifications(object sender = null, PropertyChangedEventArgs e = null)
        {
            if (Handler != null && DataStorage != null)
            {
                Handler.SaveSettings(DataStorage);
            }

            if (SimulatorUsingApps != null)
            {
                foreach (ApplicationAutoConnectToSimulator simulatorUsingApp in SimulatorUsingApps)
                {
                    InstallationManager.Instance.GetInstallation(simulatorUsingApp.Key).SetProductRegistryEntry(
                        "",
                        "AvoidAutomaticConnection",
                        (!simulatorUsingApp.Value).ToString(),
                        true);
                }
            }
        }
    }
}
