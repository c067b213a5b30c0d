/*
 * An ApplicationNode subtype whose constructor only passes through to the base.
 */
namespace LaunchPortal.Nodes
{
    public class DoubleSizeApplicationNode : ApplicationNode
    {
        public DoubleSizeApplicationNode(NodeData nd, IApplicationHandler handler) : base(nd, handler)
        {
        }
    }
}
