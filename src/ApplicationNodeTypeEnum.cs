/*
 * Lists the kinds of application node; None is the zero value.
 */
namespace LaunchPortal
{
    public enum ApplicationNodeTypeEnum
    {
        None,
        DoubleSize,
        WideButton,
        RecentDocLauncher,

        Editor,
        Updates,
    }
}
