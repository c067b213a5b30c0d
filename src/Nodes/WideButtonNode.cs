/*
 * An ApplicationNode subtype whose constructor only passes through to the base.
 */
namespace LaunchPortal.Nodes
{
    public class WideButtonNode : ApplicationNode
    {
        public WideButtonNode(NodeData nd, IApplicationHandler handler) : base(nd, handler)
        {
        }
    }
}
