/*
 * Code-behind for a window that either closes itself or sends the user elsewhere. The constructor
 * sets a SubscriptionEndedViewModel as DataContext and gives it a callback that closes this
 * window. Hyperlinks go through Hyperlink_RequestNavigate, which hands custom-protocol links to
 * the application handler, rewrites case-legend and web PDF links, and shell-launches the result.
 * If that throws, it retries by treating the link text as a local command line. Both buttons close
 * the window, and one opens the store page first.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using Lleap.Ui.Base.Bases.Windows;
using System.Web;
using Zalrevel.Events;
using Microsoft.Win32;
using System.IO;
using System.Windows.Documents;
using System.Windows.Navigation;
using Lleap.EventHub.Handler.Services.LleapEventHubHandler;
using UnifiedTools;
using LaunchPortal.ViewModels;

namespace LaunchPortal.Views
{
    /// <summary>
    /// Interaction logic for SubscriptionEndedWindow.xaml
    /// </summary>
    public partial class SubscriptionEndedWindow : LleapBaseWindow
    {
        /// <summary>
        /// Kept so that links with the custom protocol prefix can be passed to
        /// ExecuteCustomProtocolURL.
        /// </summary>
        private IApplicationHandler _application = null;


        protected SubscriptionEndedViewModel _viewModel = null;


        public SubscriptionEndedWindow(IApplicationHandler appHandler, LleapEventHubHandlerService lleapEventHubHandlerService) : base(lleapEventHubHandlerService)
        {
            InitializeComponent();

            this._application = appHandler;

            // The view model receives a callback that closes this window, so it can dismiss the
            // dialog without holding the window itself.
            this._viewModel = new SubscriptionEndedViewModel(appHandler, () =>
            {
                this.Close();
            });
            this.DataContext = this._viewModel;
        }


        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // Taken from the hyperlink's Tag when it holds an ApplicationNode; it is read only in
            // the fallback path.
            ApplicationNode appNode = null;
            try
            {
                Hyperlink link = sender as Hyperlink;
                if (link != null)
                {
                    appNode = link.Tag as ApplicationNode;
                }
                Uri uri = e.Uri;

                // Custom-protocol links are matched case-insensitively, go to the application
                // handler, and skip the shell launch below.
                if (uri.ToString().StartsWith("zalrevelscenariocloud://", StringComparison.InvariantCultureIgnoreCase))
                {
                    this._application.ExecuteCustomProtocolURL(uri.ToString());
                    return;
                }

                // A case-legend link is swapped for the URL its installation info reports; this
                // match is case-sensitive and reads the original e.Uri.
                if (e.Uri.AbsoluteUri.StartsWith("sonosim://case-legend"))
                {
                    SonoSimInstallationProductInfo sonosimInfo = InstallationManager.Instance.GetInstallation(InstallationManager.InstallationEnum.SonoSim) as SonoSimInstallationProductInfo;
                    uri = new Uri(sonosimInfo.GetCaseLegendsURL());
                }

                // Web links ending in .pdf are wrapped in the browser protocol scheme when the
                // registry reports major version 10; otherwise the URL is launched unchanged.
                if(e.Uri.AbsoluteUri.StartsWith("http", StringComparison.OrdinalIgnoreCase) && e.Uri.AbsoluteUri.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                {
                    var majorVersion = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentMajorVersionNumber", null) as int?;

                    if (majorVersion != null && majorVersion == 10)
                    {
                        uri = new Uri("microsoft-edge:" + e.Uri.AbsoluteUri);
                    }
                }

                // Shell-execute lets the OS choose the handler for the scheme; any exception here
                // falls into the command-line fallback.
                Process.Start(new ProcessStartInfo(uri.AbsoluteUri));
                e.Handled = true;
            }
            catch (Exception x)
            {
                try
                {
                    // The link text is split at the first whitespace outside double quotes into a
                    // path and arguments. For example, "my tool.exe" -x gives the path my
                    // tool.exe, once its quotes are stripped, and the arguments -x.
                    string url = e.Uri.ToString();
                    string filePath = "";

                    string parameters = "";
                    int space = -1;
                    bool inQuotes = false;
                    char escape = '.';
                    for (int i = 0; i < url.Length; ++i)
                    {
                        if (char.IsWhiteSpace(url[i]) && !inQuotes)
                        {
                            space = i;
                            break;
                        }

                        // Each double quote toggles inQuotes, so spaces inside a quoted path do
                        // not end it.
                        if (url[i] == '"' && escape != '\\')
                            inQuotes = !inQuotes;
                    }

                    // With no unquoted whitespace, the whole text is the path and no arguments are
                    // passed.
                    if (space == -1)
                    {
                        filePath = url;
                    }
                    else
                    {
                        filePath = url.Substring(0, space);
                        parameters = url.Substring(space + 1);
                        // Surrounding quotes are removed only when at least one character lies
                        // between them.
                        if (filePath.StartsWith("\"") && filePath.EndsWith("\"") && filePath.Length > 2)
                            filePath = filePath.Substring(1, filePath.Length - 2);
                    }

                    // A path that does not exist as given is retried relative to the directory of
                    // the running executable.
                    if (!File.Exists(filePath))
                        filePath = Path.Combine(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName), filePath);

                    if (!File.Exists(filePath) && appNode != null)
                    {
                        filePath = Path.Combine(Path.GetDirectoryName(appNode.ExecutablePath), filePath);
                    }
                    // GetFullPath normalises the path before it is started with a hidden window
                    // and the split-off arguments.
                    filePath = Path.GetFullPath(filePath);
                    Process.Start(new ProcessStartInfo(filePath)
                    {
                        CreateNoWindow = true,
                        WindowStyle = ProcessWindowStyle.Hidden,
                        Arguments = parameters
                    });
                    e.Handled = true;
                }
                catch (Exception xx)
                {
                    // A failure in the fallback is logged and swallowed, so e.Handled stays unset.
                    Log.Error(xx, "Exception");
                }
            }
        }

        /// <summary>
        /// The base handler sees the click before the window closes.
        /// </summary>
        private void NotNowButton_Click(object sender, RoutedEventArgs e)
        {
            LocalClickEventHandler(sender, e);
            this.Close();
        }

        /// <summary>
        /// Passes the click to the base handler, launches the store page, then closes the window.
        /// </summary>
        private void GoSimStoreButon_Click(object sender, RoutedEventArgs e)
        {
            LocalClickEventHandler(sender, e);

            // open sim store in browser
            Process.Start(new ProcessStartInfo("https://simstore.example"));
            this.Close();
        }
    }
}
