/*
 * Modal dialog with a title, a header and a scrollable body. The static ShowDialog fills the
 * properties, makes the window its own DataContext so the XAML binds to them and to the two
 * commands, and returns the dialog result.
 */
using System.Windows.Input;

using Lleap.EventHub.Handler.Services.LleapEventHubHandler;
using Lleap.Ui.Base.Bases.Windows;

namespace LaunchPortal.Views
{
    /// <summary>
    /// Interaction logic for MessageBoxWithScrollableContent.xaml
    /// </summary>
    public partial class MessageBoxWithScrollableContent : LleapBaseWindow
    {
        public MessageBoxWithScrollableContent(LleapEventHubHandlerService lleapEventHubHandlerService) : base(lleapEventHubHandlerService)
        {
            InitializeComponent();

            // Both commands can always execute. Setting DialogResult closes the modal window and
            // ends ShowDialog with that value.
            OKCommand = new Command(() => true, o => DialogResult = true);
            CancelCommand = new Command(() => true, o => DialogResult = false);
        }

        /// <summary>
        /// These properties raise no change notice, so ShowDialog sets them before binding begins.
        /// </summary>
        public string WindowTitle { get; set; }
        public string Header { get; set; }
        public string Body { get; set; }

        public ICommand OKCommand { get; set; }
        public ICommand CancelCommand { get; set; }

        public static bool? ShowDialog(string title, string header, string body, LleapEventHubHandlerService lleapEventHubHandlerService)
        {
            var window = new MessageBoxWithScrollableContent(lleapEventHubHandlerService)
            {
                WindowTitle = title,
                Header = header,
                Body = body,
            };
            window.DataContext = window;

            return window.ShowDialog();
        }
    }
}
