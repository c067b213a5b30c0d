// Stand-in for the maker's logger enums (outside code that can't be had).
namespace Lleap.Common.Logger.Enums
{
    public enum LoggingLevel { Debug, Info, Warning, Error }
}
