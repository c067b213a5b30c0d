/*
 * Keeps a navigation trail as the child nodes of an ApplicationNode. Pop removes and returns the
 * newest entry.
 */
using System.Collections.Generic;

namespace LaunchPortal
{
    public class Breadcrumbs : ApplicationNode
    {
        public Breadcrumbs()
        {
        }

        public void Clear()
        {
            ChildNodes.Clear();
        }

        public ApplicationNode Pop()
        {
            // On an empty trail, index -1 throws.
            var breadcrumb = ChildNodes[ChildNodes.Count - 1];
            ChildNodes.Remove(breadcrumb);
            return breadcrumb;
        }

        public void Add(ApplicationNode node)
        {
            ChildNodes.Add(node);
        }
    }
}
