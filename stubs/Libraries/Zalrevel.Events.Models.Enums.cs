// Stand-in for the maker's event model enums Zalrevel.Events.Models.Enums (outside code that can't be had).
namespace Zalrevel.Events.Models.Enums
{
    public enum LogLevel { Error }

    public enum AppEndCause { Normal }
}
