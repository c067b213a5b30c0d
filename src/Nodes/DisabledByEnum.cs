/*
 * Why a node is disabled: None (the zero value), by admin, or by lacking rights.
 */
namespace LaunchPortal.Nodes
{
    public enum DisabledByEnum
    {
        None,
        ByAdmin,
        ByLackOfRights
    }
}
