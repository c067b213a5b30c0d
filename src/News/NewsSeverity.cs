/*
 * Two news severity levels; Default is the zero value.
 */
namespace LaunchPortal.News
{
    public enum NewsSeverity
    {
        Default,
        Warning,
    }
}
