// Stand-in for the maker's shared configuration interfaces (outside code that can't be had).
namespace Lleap.Common.Configs.SharedConfigurations
{
    public interface ITimeouts
    {
        int WebRequestTimeoutMs { get; }
    }

    public interface IBaseFolders
    {
        string LogFolder { get; }
    }
}
