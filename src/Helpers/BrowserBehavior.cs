/*
 * Lets XAML bind an HTML string to a WebBrowser. Setting the attached Html property on a browser
 * calls NavigateToString with the new value. The same property set on any other kind of element
 * has no effect.
 */
using System.Windows;
using System.Windows.Controls;

namespace LaunchPortal.Helpers {
    public static class BrowserBehavior {
		public static readonly DependencyProperty HtmlProperty =
			DependencyProperty.RegisterAttached("Html", typeof(string), typeof(BrowserBehavior), new FrameworkPropertyMetadata(OnHtmlChanged));

		[AttachedPropertyBrowsableForType(typeof(WebBrowser))]
		public static string GetHtml(WebBrowser d) {
			return (string)d.GetValue(HtmlProperty);
		}

		public static void SetHtml(WebBrowser d, string value) {
			d.SetValue(HtmlProperty, value);
		}

		static void OnHtmlChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
			if (d is WebBrowser webBrowser) {
				webBrowser.NavigateToString(e.NewValue as string);
			}
		}
	}
}
