/*
 * Sets up fonts and timeouts, reports session start and end events, and keeps only one copy
 * running. The constructor runs first: it builds the timeouts, sends a session-start event, logs
 * the installed version and deletes a stale virtual-store config belonging to another installed
 * program. OnStartup then takes a named mutex, shows a EULA dialog until it has been accepted
 * once, and opens the main window. OnExit stops downloads and sends a session-end event, waiting
 * no longer than the configured web timeout.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Diagnostics;

using System.Windows;
using Microsoft.Shell;
using System.Collections.Generic;

using Lleap.Ui.Base.Helpers;
using UnifiedTools;
using Lleap.EventHub.Handler.Services.LleapEventHubHandler;
using Zalrevel.Events.Models.Enums;
using Lleap.Common.Configs;
using Lleap.Common.Configs.SharedConfigurations;
using LaunchPortal.Views;
using LaunchPortal.Helpers;
using LaunchPortal.Properties;
using LLEAP.ScenarioCloud;

namespace LaunchPortal
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application, ISingleInstanceApp
    {
        /// <summary>
        /// Kept in a static field so the named mutex stays referenced for the whole run. It is set
        /// back to null in a copy that found the name already taken.
        /// </summary>
        private static Mutex _mutex;

        /// <summary>
        /// Built before the try block, so that block's catch and OnExit can bound their waits with
        /// WebRequestTimeoutMs.
        /// </summary>
        private ITimeouts _timeouts;

        public App()
        {
             LatoWpfFont.ApplyAsApplicationDefault(
                 (ex) => {
                     Log.Error(ex, "Failed to apply Lato as the default font");
                 });
            LatoWinFormsFont.Enabled = true;

            // Load configs
            ConfigStore configStore = new ConfigStore(Log.Info);
            _timeouts = configStore.Build<ITimeouts>();

            try
            {
                LleapEventHubHandlerService.Instance(Assembly.GetExecutingAssembly()).SendApplicationSessionStartEventAsync().ConfigureAwait(false);

                var installation = InstallationManager.Instance.GetInstallation(InstallationManager.InstallationEnum.LaunchPortal);
                Log.Info($"sonosim: {installation.Version}");
            }
            catch (Exception ex)
            {
                Log.Error(ex.ToString());
                // Blocks for at most WebRequestTimeoutMs, then the constructor continues.
                LleapEventHubHandlerService.Instance().SendGenericLogEventAsync(LogLevel.Error, ex.Message, ex).Wait(_timeouts.WebRequestTimeoutMs);
            }

            // Since recent changes in the InstructorApplication a app.config should not exist in the virtual store.
            // So trying to remove it here.
            try
            {
                Log.Info("Looking for InstructorApplication app.config");
                var instructorInstall = InstallationManager.Instance.GetInstallation(InstallationManager.InstallationEnum.InstructorApplication);
                if (instructorInstall.Installed)
                {
                    string virtualStorePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VirtualStore");
                    string instructorInstallPath = instructorInstall.InstallPath;

                    // Mirrors the install path under VirtualStore. For example, an InstallPath of
                    // C:\Programs\Tool loses its root and becomes Programs\Tool. With a relative
                    // executable of bin\tool.exe, the result is
                    // ...\VirtualStore\Programs\Tool\bin\tool.exe.config.
                    string virtualAppConfigPath = Path.Combine(virtualStorePath, instructorInstallPath.Substring(Path.GetPathRoot(instructorInstallPath).Length), instructorInstall.MainExecutableRelativeInstallPath + ".config");
                    if (File.Exists(virtualAppConfigPath))
                    {
                        Log.Info($"Trying to remove InstructorApplication virtual store app.config");
                        File.Delete(virtualAppConfigPath);
                    }
                }
            }
            catch(Exception)
            {
                //failure here is of no concern
                //if the virtual store update fails the virtual store setting will persist, but has been seen as unnecessary
            }
        }

        /// <summary>
        /// Marked async void so the error event can be awaited in the catch. The method returns to
        /// WPF at that await, and Shutdown runs only after the send completes.
        /// </summary>
        protected override async void OnStartup(StartupEventArgs e)
        {
            // Make application single instance
            _mutex = new Mutex(false, "LaunchPortal", out var createdNew);
            // createdNew is false when another process already holds a mutex with this name. This
            // copy then brings that process's window forward and ends itself.
            if (!createdNew)
            {
                _mutex = null;
                WindowHelper.BringToFrontIfExist(Assembly.GetEntryAssembly().GetName().Name);
                // Kill ends the process at once, so OnExit and its session-end event do not run
                // for this copy.
                Process.GetCurrentProcess().Kill();
                Current.Shutdown();

                return;
            }

            base.OnStartup(e);

            UnifiedTools.InstallationProductInfo.StaticLogCallback = Log.Info;

            try
            {
                string EULAfilename = "SimSW";
                string EULAfullfile = Path.Combine(
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Zalrevel Medical", "Zalrevel Simulation Home"),
                    "EULA_" + EULAfilename + ".html");

                // The dialog appears only when the EULA HTML exists and its accepted marker does
                // not. With no EULA file, the main window opens directly.
                if (File.Exists(EULAfullfile) && !File.Exists(EULAfullfile + ".0607.accepted"))
                {
                    //if we show a message box, we need to wait for dialogresult, windowstartup may not be the correct event
                    Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;

                    var htmlmessagebox = new HtmlMessageBox(LaunchPortal.Properties.Resources.EULA_Title, LaunchPortal.Properties.Resources.EULA_SubTitle, File.ReadAllText(EULAfullfile), LleapEventHubHandlerService.Instance(), false);
                    // Accepting copies the HTML to the marker file, so later starts skip the
                    // dialog. A rejection ends the program unless NotDecided is set. With
                    // NotDecided set, the main window opens and no marker is written, so the
                    // dialog returns on the next start.
                    if (htmlmessagebox.ShowDialog() == true)
                    {
                        File.Copy(EULAfullfile, EULAfullfile + ".0607.accepted", true);
                    }
                    else
                    {
                        if (!htmlmessagebox.NotDecided)
                        {
                            Application.Current.Shutdown();
                            return;
                        }
                    }
                }
                Application.Current.MainWindow = new MainWindow(LleapEventHubHandlerService.Instance());
                Application.Current.MainWindow.Show();
            }
            catch (Exception ex)
            {
                // Without a main window the program cannot go on, so it ends.
                Log.Error(ex, "Startup Exception");
                // Awaited with no timeout, unlike the constructor's send.
                await LleapEventHubHandlerService.Instance().SendGenericLogEventAsync(LogLevel.Error, ex.Message, ex);
                Current.Shutdown();
            }
        }

        /// <summary>
        /// Required by ISingleInstanceApp. The arguments are ignored and it always returns true.
        /// </summary>
        public bool SignalExternalCommandLineArgs(IList<string> args)
        {
            // Bring window to foreground
            if (MainWindow != null) { MainWindow.Show(); }

            return true;
        }

        protected override void OnExit(ExitEventArgs e)
        {
            AutoUpdate.AutoUpdateManager.Get().StopDownloads();
            // Downloads are stopped first. Exit then blocks for at most WebRequestTimeoutMs while
            // the session-end event is sent.
            LleapEventHubHandlerService.Instance().SendApplicationSessionEndEventAsync(AppEndCause.Normal).Wait(_timeouts.WebRequestTimeoutMs);
            base.OnExit(e);
        }
    }
}
