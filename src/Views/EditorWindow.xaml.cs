/*
 * Fits the editor window to the monitor it opens on: once loaded, it finds the screen under the
 * window's centre, caps the maximum size to that screen's working area, and moves the window by
 * half of any overflow. The wanted size comes from an Editor_ViewModel data context when present,
 * else from the window itself.
 */
using LaunchPortal.ViewModels;
using Lleap.EventHub.Handler.Services;
using System;
using System.Drawing;
using System.Linq;
using System.Windows;
using System.Windows.Forms;

namespace LaunchPortal.Views
{
    public partial class EditorWindow : Lleap.Ui.Base.Bases.Windows.LleapBaseWindow
    {
        public EditorWindow(Lleap.EventHub.Handler.Services.LleapEventHubHandler.LleapEventHubHandlerService lleapEventHubHandlerService) : base(lleapEventHubHandlerService)
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // If the centre lies on no screen, null comes back and nothing is changed.
                var screen = ScreenFromPoint(this.PointToScreen(new System.Windows.Point(this.Width / 2, this.Height / 2)));
                if (screen != null)
                {
                    this.MaxWidth = screen.WorkingArea.Width;
                    this.MaxHeight = screen.WorkingArea.Height;
                    var width = (int)(this.Width);
                    var height = (int)(this.Height);

                    if (this.DataContext != null && this.DataContext is Editor_ViewModel )
                    {
                        width = (this.DataContext as Editor_ViewModel).Width;
                        height = (this.DataContext as Editor_ViewModel).Height;
                    }

                    if (width > this.MaxWidth)
                    {
                        // Half the excess: a wanted width of 1200 on a 1000-wide area adds 100 to
                        // Left.
                        this.Left += (width - this.MaxWidth) / 2;
                    }

                    if (height > this.MaxHeight)
                    {
                        this.Top += (height - this.MaxHeight) / 2;
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed, so the window still opens.
                Log.Error(ex.ToString());
            }
        }


        private static Screen ScreenFromPoint(System.Windows.Point p)
        {
            // Coordinates are truncated to whole pixels, and the first screen whose bounds contain
            // the point wins.
            var point = new System.Drawing.Point((int)p.X, (int)p.Y);
            return Screen.AllScreens.Where(scr => scr.Bounds.Contains(point)).FirstOrDefault();
        }

    }
}
