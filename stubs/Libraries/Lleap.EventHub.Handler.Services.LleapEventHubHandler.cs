// Stand-in for the maker's event hub client Lleap.EventHub.Handler (outside code that can't be had):
// instead of sending session, click and log events to the hub, it writes them to the log.
using System;
using System.Reflection;
using System.Threading.Tasks;
using Zalrevel.Events.Models.Enums;

namespace Lleap.EventHub.Handler.Services.LleapEventHubHandler
{
    public class LleapEventHubHandlerService
    {
        private static LleapEventHubHandlerService _instance;
        private readonly string _application;

        private LleapEventHubHandlerService(Assembly assembly)
        {
            _application = (assembly ?? Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Name;
        }

        /// <summary>The one service of the process; the first call names the application.</summary>
        public static LleapEventHubHandlerService Instance(Assembly assembly = null)
        {
            return _instance ?? (_instance = new LleapEventHubHandlerService(assembly));
        }

        public Task SendApplicationSessionStartEventAsync() => Send("Session start");

        public Task SendApplicationSessionEndEventAsync(AppEndCause cause) => Send("Session end: " + cause);

        public Task SendGenericLogEventAsync(LogLevel level, string message, Exception exception) =>
            Send(level + ": " + message + (exception == null ? "" : " " + exception));

        public Task SendClickEvent(string view, string control) => Send("Click: " + view + "." + control);

        private Task Send(string text)
        {
            Serilog.Log.Information("[EventHub] {Application}: {Event}", _application, text);
            return Task.CompletedTask;
        }
    }
}
