/*
 * Shows a modal dialog with a title, an optional subtitle and an HTML or plain-text body, and
 * records which of its three buttons closed it. OK and Cancel set DialogResult, while Postpone
 * closes the window and sets NotDecided.
 */
using Lleap.EventHub.Handler.Services.LleapEventHubHandler;
using Lleap.Ui.Base.Bases.Windows;
using System;
using System.Windows;

namespace LaunchPortal.Helpers {
    public partial class HtmlMessageBox : LleapBaseWindow 	{
		/// <summary>
		/// True only after Postpone closed the window; because Postpone leaves DialogResult unset,
		/// ShowDialog then returns false, just as it does for Cancel.
		/// </summary>
		public bool NotDecided = false;

		protected HtmlMessageBox(LleapEventHubHandlerService lleapEventHubHandlerService) : base(lleapEventHubHandlerService) {
			InitializeComponent();
		}


		public HtmlMessageBox(string title, string subtitle, string text, LleapEventHubHandlerService lleapEventHubHandlerService, bool showPostponeButton = true) : this(lleapEventHubHandlerService) {
			Title = title;

			SubTitleText.Text = subtitle;
			if (string.IsNullOrEmpty(subtitle)) {
				SubTitleText.Visibility = Visibility.Collapsed;
			}

			if (!showPostponeButton) {
				PostponeButton.Visibility = Visibility.Collapsed;
			}

			// Text with no html tag is treated as plain text: "a", a newline, then "b" becomes
			// <html><body>a<br/>b</body></html>, so its line breaks survive in the browser.
			if (text.IndexOf("<html>", StringComparison.InvariantCultureIgnoreCase) < 0) {
				text = "<html><body>" + text.Replace(Environment.NewLine, "<br/>") + "</body></html>";
			}
			Browser.NavigateToString(text);
		}

		public static bool? ShowDialog(string title, string subtitle, string text, LleapEventHubHandlerService lleapEventHubHandlerService, bool showPostponeButton = true) {
			return new HtmlMessageBox(title, subtitle, text, lleapEventHubHandlerService, showPostponeButton).ShowDialog();
		}

		private void OK_Click(object sender, RoutedEventArgs e) {
			this.LocalClickEventHandler(sender, e);
			NotDecided = false;
			DialogResult = true;
		}

		private void Postpone_Click(object sender, RoutedEventArgs e) {
			this.LocalClickEventHandler(sender, e);
			NotDecided = true;
			Close();
		}

		private void Cancel_Click(object sender, RoutedEventArgs e) {
			this.LocalClickEventHandler(sender, e);
			NotDecided = false;
			DialogResult = false;
		}
	}
}
