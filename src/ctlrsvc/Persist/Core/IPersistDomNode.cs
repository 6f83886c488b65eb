/*
 * Describes one node of the persisted XML tree, either a resource or an attribute, wrapping its
 * XmlElement together with an object id, type id, path and properties. Nodes form a parent and
 * child hierarchy that can be navigated by id, by path, by attribute value or by stepping through
 * child resources, mostly reporting lookup outcome through an out flag. Attribute values are read
 * and written singly, by path or in batches, and changes are raised as resource and attribute
 * notifications. A reference count is exposed through Increment, Decrement and GetReferenceCount.
 */
namespace Ixvera.ctlrsvc.Persist.Core
{
    using System.Collections.Generic;
    using System.Xml;
    using IFace.Persisti;

    /// <summary>
    /// Resource node</summary>
    public interface IPersistDomNode
    {
        string IntrinsicValue { get; set; }
        /// <summary>
        /// GetNodeByComplexQuery uses this to keep only matches that lie under the current relative
        /// parent resource.
        /// </summary>
        bool IsContainedBy(int parentObjectId);

        bool IsResource { get; }
        string Name { get; }
        XmlElement Node { get; }
        /// <summary>
        /// PersistStore keys its node dictionary by this value and rejects a second node with the
        /// same id at registration.
        /// </summary>
        int ObjectId { get; }
        /// <summary>
        /// When a complex query step has an attribute filter, the search moves from the matching
        /// attribute node to this parent resource.
        /// </summary>
        IPersistDomNode Parent { get; set; }
        /// <summary>
        /// PersistStore requires this to be non-empty at registration and groups all nodes that
        /// share it, so complex queries are resolved by path.
        /// </summary>
        string Path { get; }
        IProperties Properties { get; }
        int TypeId { get; }
        bool MarkedForRemoval { get; }
        bool IsParentAlive();
        void Clean();
        bool AddChild(IPersistDomNode newResource);
        /// <summary>
        /// PersistStore calls this while loading, when the child's element already sits in the
        /// document, and then indexes the child itself.
        /// </summary>
        void AddChildWithOutXmlUpdate(IPersistDomNode child);
        bool CreateAttribute(AttributeItem attrItem);
        IPersistDomNode CreateChildResource(int id, ResourceProperties properties, out bool success);
        bool DeleteAttribute(int attrId);
        bool DeprecatedForceAttributeChanged(int attrId);
        List<AttributeItem> GetAllAttributes(bool convert);
        IList<IPersistDomNode> GetAllChildResources();
        bool SetAttributeValueOnly(AttributeItem item);
        bool SetAttributeValueOnly(AttributeItemByPath item);
        IPersistDomNode GetAttribute(int id, out bool success);
        string GetAttributeValue(bool convert, bool secret = false);
        IPersistDomNode GetChildResource(int id, out bool success);
        IPersistDomNode GetChildResourceByAttributeValue(int id, string value, out bool success, bool convertValue = true);
        IPersistDomNode GetChildResourceByPath(string resourceIdPath, out bool success);
        IPersistDomNode GetFirstChildResource(out bool success);
        bool GetMultipleAttribute(List<int> ids, out List<AttributeItem> attrValues);
        bool GetMultipleAttributeByPath(List<string> paths, out List<AttributeItem> attrValues);
        IPersistDomNode GetNextChildResource(IPersistDomNode current, out bool success);
        int GetNofChildResources(bool countResources = true);
        IPersistDomNode GetParentResource(out bool success);
        int GetResourceId();
        string GetResourcePath();
        bool GetStringAttribute(int id, out string attrValue, bool secret = false);
        bool GetStringAttributeByPath(string idPath, out string attrValue);
        string GetStringAttributeUnconverted(int id, out bool success);
        bool HasAttribute(int id);
        bool HasChildResource(int id);
        bool HasNotifyableAttributes();
        bool HasParentResource();
        void RemoveAllChildResources();
        bool RemoveChildResource(IPersistDomNode resourceToDelete);
        bool RemoveChildResourceByAttributeValue(int id, string value);
        bool ReplaceChildResource(IPersistDomNode orgResource, IPersistDomNode newResource);
        bool SetAttribute(AttributeItem item);
        bool SetAttributeByPath(AttributeItemByPath item);
        bool SetAttributeValue(string value, bool convert, bool deprecated, bool secret = false);
        bool SetStringAttribute(int id, string value, bool deprecated, bool convert = true, bool secret = false);
        void TriggerResourceUpdatedNotification();
        void OnResourceChanged(ResourceCoreNotifyType resourceNotifyType, IPersistDomNode child);
        void OnAttributeChanged(IPersistDomNode persistDomNode, bool deprecated);
        int GetReferenceCount();
        int Increment();
        int Decrement();
    }
}
