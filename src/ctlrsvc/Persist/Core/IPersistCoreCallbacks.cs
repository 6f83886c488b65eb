/*
 * Lists the kinds of resource change and declares the callbacks through which the core tells its
 * owner about resource changes, attribute value changes and node cleanup.
 */
namespace Ixvera.ctlrsvc.Persist.Core
{
    public enum ResourceCoreNotifyType
    {
        Added,
        Removed,
        Replaced,
        Updated
    }

    public interface IPersistCoreCallbacks
    {
        void ResourceChanged(IPersistDomNode node, ResourceCoreNotifyType resourceNotifyType,
            IPersistDomNode resourceChanged);

        void AttributeChanged(IPersistDomNode persistDomNode, IPersistDomNode parentResource, string strval, int intval,
            bool isIntegerKind, bool deprecated);

        void NodeCleanup(IPersistDomNode persistDomNode);
    }
}
