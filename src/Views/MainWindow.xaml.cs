/*
 * Hosts the launcher's main window. It sizes the window to fill the working area of the monitor
 * under the cursor, sends wheel, keyboard and button input to the MainWindow_VM held in
 * DataContext, and launches links. OnStateChanged, displaySettingsChanged and
 * MainWindowControl_Loaded all end in SetFullSize, which reads the shared _currentScreen and
 * pushes the resulting size to the view model. _ignoreWindowStateChange stops window-state changes
 * made inside those paths from re-entering OnStateChanged. A hyperlink goes first to
 * custom-protocol handling in the view model, then to the shell, and if that throws it is parsed
 * as a command line and started as a process.
 */
using LaunchPortal.ViewModels;
using Lleap.Common.Abstractions;
using Lleap.EventHub.Handler.Services.LleapEventHubHandler;
using Lleap.Ui.Base.Bases.Windows;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Navigation;
using UnifiedTools;
using Keyboard = System.Windows.Input.Keyboard;
using MessageBox = System.Windows.MessageBox;
using Point = System.Windows.Point;

namespace LaunchPortal.Views
{
  /// <summary>
  ///   Interaction logic for MainWindow.xaml
  /// </summary>
  public partial class MainWindow : LleapBaseWindow
  {
    /// <summary>
    /// InitializeComponent runs before anything touches named elements. The view model gets the
    /// same hub service as the base window, and the monitor count is recorded as the baseline that
    /// displaySettingsChanged compares against.
    /// </summary>
    public MainWindow(LleapEventHubHandlerService lleapEventHubHandlerService) : base(lleapEventHubHandlerService)
    {
      InitializeComponent();
      InstallationManager.Instance.Initialize();
      WindowStartupLocation = WindowStartupLocation.CenterScreen;
      DataContext = new MainWindow_VM(lleapEventHubHandlerService);

      _screensCount = System.Windows.Forms.Screen.AllScreens.Length;

      // listening for resolution change and checking if we need to change screen
      SystemEvents.DisplaySettingsChanged += displaySettingsChanged;

      // If setting ShutdownMode fails, the failure is only logged and construction continues.
      try
      {
        Application.Current.ShutdownMode = ShutdownMode.OnMainWindowClose;
      }
      catch (Exception ex)
      {
        Log.Error(ex, "Exception");
      }

      Application.Current.MainWindow = this;
      // These overrides change the default font for every TextElement and TextBlock in the
      // process. WPF rejects a second metadata override for the same type, so this window must be
      // constructed only once per process.
      TextElement.FontFamilyProperty.OverrideMetadata(typeof(TextElement), new FrameworkPropertyMetadata(new System.Windows.Media.FontFamily("Segoe UI")));
      TextBlock.FontFamilyProperty.OverrideMetadata(typeof(TextBlock), new FrameworkPropertyMetadata(new System.Windows.Media.FontFamily("Segoe UI")));

      // Without the following lines, the window keeps flashing above the taskbar on the second screen
      Topmost = true;
      Topmost = false;
    }

    /// <summary>
    /// Walks the visual tree depth first, adding each Control before its descendants; the parent
    /// itself is not included. Controls nested inside other controls are found too, and a leaf
    /// yields an empty list.
    /// </summary>
    public static IList<Control> GetControls(DependencyObject parent)
    {
      var controls = new List<Control>();
      for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
      {
        DependencyObject child = VisualTreeHelper.GetChild(parent, i);

        if (child is Control control)
        {
          controls.Add(control);
        }

        controls.AddRange(GetControls(child));
      }

      return controls;
    }

    /// <summary>
    /// -1 means no screen has been chosen yet; displaySettingsChanged treats any out-of-range value
    /// as unset.
    /// </summary>
    private int _currentScreenIndex = -1;

    /// <summary>
    /// Returns the zero-based index of the first screen whose Bounds contain the point. The loop
    /// counts from 1, so it subtracts one. Example: with two 1920-wide screens side by side, a
    /// cursor at (2500, 300) matches on the second pass and returns 1. A point outside every screen
    /// returns 0.
    /// </summary>
    private int ConvertMousePointToScreenIndex(System.Drawing.Point mousePoint)
    {
      for (var index = 1; index <= System.Windows.Forms.Screen.AllScreens.Count(); index++)
      {
        var screenBounds = System.Windows.Forms.Screen.AllScreens[index - 1].Bounds;
        if (screenBounds.Contains(mousePoint))
        {
          return index - 1;
        }
      }

      return 0;
    }

    /// <summary>
    /// Stays null until OnStateChanged or displaySettingsChanged picks a screen; until then
    /// SetFullSize falls back to the primary screen's metrics.
    /// </summary>
    private System.Windows.Forms.Screen _currentScreen;
    private int _screensCount;
    /// <summary>
    /// True while this class changes WindowState itself, so OnStateChanged ignores those changes.
    /// </summary>
    private bool _ignoreWindowStateChange;

    /// <summary>
    ///   This method dirty work to keep the Launch portal always in same screen and fill the entire screen.
    /// </summary>
    protected override void OnStateChanged(EventArgs e)
    {
      base.OnStateChanged(e);

      // Leaving the window untouched while minimized keeps its bounds for the next restore.
      if (WindowState == WindowState.Minimized) return;
      if (_ignoreWindowStateChange) return;

      try
      {
        var allScreens = System.Windows.Forms.Screen.AllScreens.ToList();
        // The target screen follows the cursor rather than the window, so restoring from a taskbar
        // on another monitor moves the window to that monitor.
        _currentScreenIndex = ConvertMousePointToScreenIndex(System.Windows.Forms.Cursor.Position);
        _currentScreen = allScreens[_currentScreenIndex];

        if (WindowState != WindowState.Normal)
        {
          // The window switches to Normal so the new bounds apply to the normal-state window, then
          // the prior state comes back. The flag keeps both state assignments from recursing into
          // this method.
          _ignoreWindowStateChange = true;
          var prevWindowState = WindowState;
          WindowState = WindowState.Normal;
          SetFullSize();
          WindowState = prevWindowState;
          _ignoreWindowStateChange = false;
        }
        else
        {
          SetFullSize();
        }
      }
      catch (Exception exception)
      {
        Log.Error(exception, "Exception");
      }
    }

    private void MainScroll_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
      // A scrollable extent above zero means the content exceeds the viewport along that axis.
      var vertical = MainScroll.ScrollableHeight > 0;
      var horizontal = MainScroll.ScrollableWidth > 0;
      if (vertical && horizontal)
      {
        if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
        {
          // Delta is positive when the wheel rolls away from the user, so subtracting it scrolls
          // toward the start. Example: offset 300 and delta 120 give 180.
          MainScroll.ScrollToHorizontalOffset(MainScroll.HorizontalOffset - e.Delta);
        }
        else
        {
          MainScroll.ScrollToVerticalOffset(MainScroll.VerticalOffset - e.Delta);
        }
      }
      else if (horizontal)
      {
        MainScroll.ScrollToHorizontalOffset(MainScroll.HorizontalOffset - e.Delta);
      }
      else
      {
        MainScroll.ScrollToVerticalOffset(MainScroll.VerticalOffset - e.Delta);
      }

      // Marking the event handled stops the ScrollViewer from also applying its own wheel
      // scrolling.
      e.Handled = true;
    }

    private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
      // Declared outside the try so the fallback can resolve relative paths against the node's
      // executable directory.
      ApplicationNode appNode = null;

      try
      {
        var hyperlink = sender as Hyperlink;
        if (hyperlink is not null)
        {
          appNode = hyperlink.Tag as ApplicationNode;
        }

        var uriToLaunch = e.Uri;
        // Scenario-cloud links go to the view model and return without minimizing or starting a
        // process.
        if (uriToLaunch.ToString().StartsWith("zalrevelscenariocloud://", StringComparison.InvariantCultureIgnoreCase))
        {
          (DataContext as MainWindow_VM).ExecuteCustomProtocolURL(uriToLaunch.ToString());
          return;
        }

        if (e.Uri.AbsoluteUri.StartsWith("sonosim://case-legend"))
        {
          (DataContext as MainWindow_VM).ExecuteCustomProtocolURL(uriToLaunch.ToString());
          return;
        }

        // An http(s) link to a PDF is prefixed with the microsoft-edge: scheme only when the
        // registry major version is the int 10. A missing or non-int value leaves the URI
        // unchanged.
        if (e.Uri.AbsoluteUri.StartsWith("http", StringComparison.OrdinalIgnoreCase) && e.Uri.AbsoluteUri.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
        {
          var value = RegistryAccessor.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentMajorVersionNumber", null);
          if (value is not null && value is int && (int)value == 10)
          {
            uriToLaunch = new Uri("microsoft-edge:" + e.Uri.AbsoluteUri);
          }
        }

        (DataContext as MainWindow_VM).Minimize();

        Process.Start(new ProcessStartInfo(uriToLaunch.AbsoluteUri));
        e.Handled = true;
      }
      catch
      {
        // system Uri handler did not work, treating the link as a command line and starting it directly
        try
        {
          var commandLine = e.Uri.ToString();
          var fileName = "";
          var arguments = "";
          var delimiter = -1;

          // Finds the first whitespace outside double quotes; a quote after a backslash does not
          // toggle the state. Example: "\"C:\\My App\\a.exe\" -x" splits at the space after the
          // closing quote, giving the file C:\My App\a.exe and the arguments -x.
          var isInsideQuote = false;
          var prevChar = '.';
          for (var i = 0; i < commandLine.Length; i++)
          {
            if (Char.IsWhiteSpace(commandLine[i]) && !isInsideQuote)
            {
              delimiter = i;
              break;
            }

            if (commandLine[i] == '\"' && prevChar != '\\')
            {
              isInsideQuote = !isInsideQuote;
            }

            prevChar = commandLine[i];
          }

          // With no unquoted whitespace the whole string is the file name. Surrounding quotes are
          // removed only if something remains between them.
          if (delimiter == -1)
          {
            fileName = commandLine.StartsWith("\"") && commandLine.EndsWith("\"") && commandLine.Length > 2 ? commandLine.Substring(1, commandLine.Length - 2) : commandLine;
          }
          else
          {
            fileName = commandLine.Substring(0, delimiter);
            arguments = commandLine.Substring(delimiter + 1);
            if (fileName.StartsWith("\"") && fileName.EndsWith("\"") && fileName.Length > 2)
            {
              fileName = fileName.Substring(1, fileName.Length - 2);
            }
          }

          // The name is tried as given (relative to the current directory), then under the
          // launcher's own directory, then under the clicked node's executable directory.
          // Path.Combine returns an absolute name unchanged.
          if (!System.IO.File.Exists(fileName))
          {
            fileName = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName), fileName);
          }

          if (!System.IO.File.Exists(fileName) && appNode != null)
          {
            fileName = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(appNode.ExecutablePath), fileName);
          }

          // If the file still does not exist, Process.Start throws and the error is logged below.
          fileName = System.IO.Path.GetFullPath(fileName);

          var startInfo = new ProcessStartInfo(fileName)
          {
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden
          };
          (DataContext as MainWindow_VM).Minimize();

          startInfo.Arguments = arguments;
          Process.Start(startInfo);
          e.Handled = true;
        }
        catch (Exception ex)
        {
          // When the fallback fails too, the error is only logged and e.Handled stays false.
          Log.Error(ex, "Exception");
        }
      }
    }

    /// <summary>
    /// The current monitor index is kept while it is still valid, so a resolution change leaves the
    /// window on the same monitor. The cursor picks a monitor again only when the stored index is
    /// unset or no longer exists.
    /// </summary>
    private void displaySettingsChanged(object sender, EventArgs e)
    {
      _ignoreWindowStateChange = true;
      var allScreens = System.Windows.Forms.Screen.AllScreens.ToList();
      if (_currentScreenIndex < 0 || _currentScreenIndex >= allScreens.Count)
      {
        _currentScreenIndex = ConvertMousePointToScreenIndex(System.Windows.Forms.Cursor.Position);
      }

      _currentScreen = allScreens[_currentScreenIndex];

      if (_screensCount == allScreens.Count)
      {
        // The updated version of windows 10 will throw an exception not recognized:
        // Cannot set unknown member 'System.Windows.Window.Width'.
        // So we want to verify the available screens with the current screens. If the cured
        // screens have changed, then we do the old method.
        var savedDataContext = DataContext;
        // With DataContext detached, SetFullSize skips its WindowSize push to the view model.
        DataContext = null;
        SetFullSize();
        DataContext = savedDataContext;
      }
      else
      {
        SetFullSize();
        // The new count becomes the baseline for the next display change.
        _screensCount = allScreens.Count;
      }

      _ignoreWindowStateChange = false;
    }

    /// <summary>
    /// Without a chosen screen, the window takes the primary work area at the origin. Otherwise the
    /// working area is scaled by the device transform. Example: at 150% scaling, M11 is 1/1.5, so a
    /// working area at left 1920 and 2560 wide gives Left 1280 and Width about 1706.67. Before the
    /// window has a presentation source the identity matrix is used, so pixels are applied
    /// unscaled.
    /// </summary>
    protected void SetFullSize()
    {
      if (_currentScreen is null)
      {
        MaxHeight = System.Windows.SystemParameters.MaximizedPrimaryScreenHeight;
        Width = System.Windows.SystemParameters.WorkArea.Width;
        Height = System.Windows.SystemParameters.WorkArea.Height;
        Left = 0;
        Top = 0;
      }
      else
      {
        // WorkingArea is in device pixels; the window's bounds are in device independent units.
        var toUnits = PresentationSource.FromVisual(this)?.CompositionTarget?.TransformFromDevice ?? Matrix.Identity;
        Left = _currentScreen.WorkingArea.Left * toUnits.M11;
        Top = _currentScreen.WorkingArea.Top * toUnits.M22;
        MaxHeight = _currentScreen.WorkingArea.Height * toUnits.M22;
        Height = _currentScreen.WorkingArea.Height * toUnits.M22;
        Width = _currentScreen.WorkingArea.Width * toUnits.M11;
      }

      if (DataContext is not null)
      {
        (DataContext as MainWindow_VM).WindowSize = new Size(Width, Height);
      }
    }

    /// <summary>
    /// Keeps the view model's WindowSize in step with layout-driven resizes as well as those from
    /// SetFullSize.
    /// </summary>
    private void MainWindowControl_SizeChanged(object sender, SizeChangedEventArgs e)
    {
      if (DataContext is not null)
      {
        (DataContext as MainWindow_VM).WindowSize = e.NewSize;
      }
    }

    private void MainWindowControl_Loaded(object sender, RoutedEventArgs e)
    {
      // Chrome is removed and maximizing is disabled once loaded. _currentScreen is still null
      // unless OnStateChanged has already run, so this first sizing uses the primary work area.
      WindowStyle = WindowStyle.None;
      ResizeMode = ResizeMode.CanMinimize;

      SetFullSize();
    }

    private void CloseButton_MouseDown(object sender, MouseButtonEventArgs e)
    {
      LocalClickEventHandler(sender, e); // Dispatcher.BeginInvoke created memory leak
      // Closing this window ends the application because of the ShutdownMode set in the
      // constructor.
      Close();
    }

    private void MinimizeButton_MouseDown(object sender, MouseButtonEventArgs e)
    {
      LocalClickEventHandler(sender, e); // Dispatcher.BeginInvoke created memory leak

      // This raises OnStateChanged, which returns early for Minimized.
      WindowState = WindowState.Minimized;
    }

    /// <summary>
    /// Sequential layout lets this class match the native MONITORINFOEX for GetMonitorInfo. cbSize
    /// must hold the marshaled size before the call, and szDevice is a fixed 32-element buffer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public class MONITORINFOEX
    {
      public int cbSize;

      public RECT rcMonitor;

      public RECT rcWork;

      public int dwFlags;

      [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
      public char[] szDevice;
    }

    /// <summary>
    /// The edges are screen coordinates in pixels; Right and Bottom lie just outside the rectangle.
    /// </summary>
    public struct RECT
    {
      public int Left, Top, Right, Bottom;
    }

    [DllImport("user32.dll")]
    public static extern bool GetMonitorInfo(HandleRef hmonitor, [In] [Out] MONITORINFOEX monitorInfo);

    [DllImport("USER32.DLL")]
    public static extern bool SetForegroundWindow(IntPtr hWnd);

    /// <summary>
    /// Stores each tile's top-left corner in screen pixels on its ApplicationNode. It runs before
    /// every key press so directional moves in the view model see the current layout.
    /// </summary>
    private void UpdateNodePositions()
    {
      foreach (Control control in GetControls(this))
      {
        if (control.DataContext is ApplicationNode appNode)
        {
          appNode.Location = control.PointToScreen(new Point(0, 0));
        }
      }
    }

    private void MainWindowControl_PreviewKeyDown(object sender, KeyEventArgs e)
    {
      UpdateNodePositions();

      // The checks are independent, but a key matches at most one of them.
      if (e.Key == System.Windows.Input.Key.Up)
      {
        (DataContext as MainWindow_VM).MoveSelectionUp();
        e.Handled = true;
      }

      if (e.Key == System.Windows.Input.Key.Down)
      {
        (DataContext as MainWindow_VM).MoveSelectionDown();
        e.Handled = true;
      }

      if (e.Key == System.Windows.Input.Key.Right)
      {
        (DataContext as MainWindow_VM).MoveSelectionRight();
        e.Handled = true;
      }

      if (e.Key == System.Windows.Input.Key.Left)
      {
        (DataContext as MainWindow_VM).MoveSelectionLeft();
        e.Handled = true;
      }

      if (e.Key == Key.Return || e.Key == System.Windows.Input.Key.Return)
      {
        (DataContext as MainWindow_VM).ClickSelected();
        e.Handled = true;
      }
    }

    /// <summary>
    /// Hovering selects the tile, so mouse and keyboard share the same IsSelected state.
    /// </summary>
    private void TileButton_MouseEnter(object sender, MouseEventArgs e)
    {
      ((sender as Button).DataContext as ApplicationNode).IsSelected = true;
    }

    /// <summary>
    /// The menu opens only if it is closed; a click while it is open leaves closing to the menu
    /// itself.
    /// </summary>
    private void ConfigurationButton_Click(object sender, RoutedEventArgs e)
    {
      LocalClickEventHandler(sender, e); // Dispatcher.BeginInvoke created memory leak
      if (!(sender as Button).ContextMenu.IsOpen)
      {
        (sender as Button).ContextMenu.IsOpen = true;
        (sender as Button).ContextMenu.PlacementTarget = sender as Button;
        e.Handled = true;
      }
    }

    private void SwitchUserButton_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
      var sc = LLEAP.ScenarioCloud.ScenarioCloudManager.Get();
      // The internet check comes first; without a connection a message is shown and the user list
      // is left unchanged.
      if (!sc.CheckForInternetConnection())
      {
        MessageBox.Show(Properties.Resources.NoInternetInfo, Properties.Resources.NoInternetTitle, MessageBoxButton.OK, MessageBoxImage.Error);
        return;
      }

      // Passes false when a user is logged in and true otherwise.
      if (sc.IsLoggedIn)
      {
        // User is signed in - sign this user out
        (DataContext as MainWindow_VM).UpdateUserList(false);
        return;
      }

      // havent a chance to sign in - sign in
      (DataContext as MainWindow_VM).UpdateUserList(true);
    }

    private void SwitchUserButton_PreviewMouseRightButton(object sender, MouseButtonEventArgs e)
    {
      (sender as Button).ContextMenu.IsOpen = false;
      // Handling the event stops the right button from routing further, so it cannot open the
      // menu.
      e.Handled = true;
    }

    private void ContextMenu_PreviewMouseRightButton(object sender, MouseButtonEventArgs e)
    {
      LocalClickEventHandler(sender, e); // Dispatcher.BeginInvoke created memory leak
      // Marking it handled keeps the right click from reaching elements beneath the menu.
      e.Handled = true;
    }

    /// <summary>
    /// The delete button of a stored user in the switch-user menu.
    /// </summary>
    private void DeleteUserButton_Click(object sender, RoutedEventArgs e)
    {
      // The row's UserListMenuItemModel comes from the button's DataContext. Marking the event
      // handled keeps the click from also activating the surrounding menu item.
      LocalClickEventHandler(sender, e);
      (DataContext as MainWindow_VM).DeleteSelectedUser((sender as Button).DataContext as UserListMenuItemModel);
      e.Handled = true;
    }
  }
}
