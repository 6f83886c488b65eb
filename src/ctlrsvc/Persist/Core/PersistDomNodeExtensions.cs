/*
 * Lazily filters nodes, keeping those not marked for removal, plus marked ones whose parent is
 * also marked.
 */
using System.Collections.Generic;

namespace Ixvera.ctlrsvc.Persist.Core
{
    static class PersistDomNodeExtensions
    {
        public static IEnumerable<IPersistDomNode> Unremoved(this IEnumerable<IPersistDomNode> ls)
        {
            foreach (var p in ls)
                if (!p.MarkedForRemoval || (p.Parent != null && p.Parent.MarkedForRemoval))
                    yield return p;
        }
    }
}
