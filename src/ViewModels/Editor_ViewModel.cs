/*
 * Holds an editor window's name, size, icon and window, plus an application handler that Init
 * stores. Subclasses can override Init and OnShow, and Close shuts the assigned window.
 */
using Lleap.EventHub.Handler;
using System.Windows;

namespace LaunchPortal.ViewModels
{
    public class Editor_ViewModel : ViewModelBase
    {
        protected IApplicationHandler _handler;

        public string Name { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public Window Window { get; set; }
        public IApplicationHandler Handler { get { return _handler; } set { _handler = value; } }

        public string Icon { get; set; }

        public Editor_ViewModel()
        {
            this.Icon = "/LaunchPortal;component/Resources/cog.png";
        }

        public virtual void Init(IApplicationHandler aHandler, string iconName)
        {
            this.Handler = aHandler;
        }

        public virtual void OnShow()
        {
        }

        protected void Close()
        {
            // Window must be set before Close runs, or this throws a NullReferenceException.
            Window.Close();
        }
    }
}
