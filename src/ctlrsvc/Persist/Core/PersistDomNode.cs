/*
 * Keeps an in-memory tree of nodes, each wrapping an XmlElement in the static store's XML document
 * and acting either as a resource (a container) or as an attribute (a value-bearing leaf). Each
 * node holds its children in a linked list indexed by object id, a slash-separated path built from
 * its parent, a unique object id and a session reference count. Children are added through
 * PrepareChild and AddChildInternal, which keep the child list and the XML tree in step; when the
 * parent is already known to the store, they also register the child and raise resource callbacks.
 * Removal marks a node, detaches its XML and lets Clean unlink and unregister nodes whose
 * reference count is zero. Attribute values pass through the store's type adaptors between
 * persisted and client form, and changed values are reported to the parent.
 */
#region

using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Xml;
using Ixvera.ctlrsvc.Persist.Utility;
using Ixvera.IFace;
using Ixvera.IFace.Persisti;
using Ixvera.Proglibs.Dus;

#endregion

namespace Ixvera.ctlrsvc.Persist.Core
{
    /// <summary>
    /// All constructors are private, so instances come only from the static Adapt* and Create
    /// factories.
    /// </summary>
    public class PersistDomNode : IPersistDomNode
    {
        /// <summary>
        /// Fixed at construction; every child lookup compares it with the wanted kind to tell
        /// resource children from attribute children.
        /// </summary>
        private readonly bool mIsResource;
        private readonly int mObjectId;
        private readonly XmlElement mNode;

        private readonly IProperties mProperties;

        private readonly int mTypeId;
        /// <summary>
        /// Shared by all instances; because Interlocked.Increment returns the new value,
        /// subtracting one gives ids 0, 1, 2 and so on.
        /// </summary>
        private static int ObjectCounter;
        /// <summary>
        /// Every constructor overwrites this with the store it is given, so all nodes share
        /// whichever store was passed most recently.
        /// </summary>
        private static PersistStore mStore; // static store to reference

        #region Fields

        private LinkedList<IPersistDomNode> mChildrenList = new LinkedList<IPersistDomNode>(); // List having all the children in sequence.
        private Dictionary<int, LinkedListNode<IPersistDomNode>> mChildrenDictionary = new Dictionary<int, LinkedListNode<IPersistDomNode>>(); // Helps to identify the child to remove in O(1) time. We are updating both in sequence.

        private IPersistDomNode mParent;
        /// <summary>
        /// Stays empty until Parent is assigned, and is computed only at that moment; it is not
        /// recalculated if an ancestor's path changes later.
        /// </summary>
        private string mPath;

        private bool mMarkForRemovalFlag;
        /// <summary>
        /// Clean unlinks and unregisters a marked node only while this is zero; a referenced node
        /// stays in its parent's child list.
        /// </summary>
        private int mSessionReferenceCounter;
        /// <summary>
        /// Holds the value of attributes whose properties say they are temporary, so those values
        /// are never written into the XML element.
        /// </summary>
        private string mTemporary = string.Empty; // for handling temporary attributes  value

        #endregion

        #region Navigation

        /// <summary>
        /// Returns the live list, including marked nodes; most callers wrap it in Unremoved()
        /// before searching it.
        /// </summary>
        private IEnumerable<IPersistDomNode> Children
        {
            get { return mChildrenList; }
        }

        #endregion Navigation

        #region Constructors

        private PersistDomNode(PersistStore store, int typeId, bool isResource)
        {
            // properties of the node
            mStore = store;
            mTypeId = typeId;
            mIsResource = isResource;
            // Example: the first node created gets id 0, the second gets id 1, even when several
            // threads construct nodes at once.
            mObjectId = Interlocked.Increment(ref ObjectCounter) - 1;
            mPath = string.Empty;
        }

        private PersistDomNode(PersistStore store, int typeId, string name, bool isResource) : this(store, typeId, isResource)
        {
            // The new element belongs to the store's document but is not attached anywhere;
            // PrepareChild appends it under a parent element.
            mNode = mStore.XmlDoc.CreateElement(name);
            mProperties = new PersistProperties(this, isResource);
        }

        private PersistDomNode(PersistStore store, int typeId, XmlElement node, bool isResource) : this(store, typeId, isResource)
        {
            mNode = node;
            // Seeds the temporary value from the loaded text, so a temporary attribute starts with
            // the value that was read from XML.
            mTemporary = mNode.InnerText;
            mProperties = new PersistProperties(this, isResource);
        }

        /// <summary>
        /// Wraps an element that already exists as a resource node, without normalizing it;
        /// AdaptResource does the same.
        /// </summary>
        public static PersistDomNode AdaptRoot(PersistStore store, int id, XmlElement node)
        {
            return new PersistDomNode(store, id, node, true);
        }

        public static PersistDomNode AdaptResource(PersistStore store, int id, XmlElement node)
        {
            return new PersistDomNode(store, id, node, true);
        }

        /// <summary>
        /// Wraps an existing element as an attribute node and normalizes its value at once, so
        /// values that were loaded empty or invalid are corrected before use.
        /// </summary>
        public static PersistDomNode AdaptAttribute(PersistStore store, int id, XmlElement node)
        {
            var item = new PersistDomNode(store, id, node, false);
            item.Normalize();
            return item;
        }

        /// <summary>
        /// Replaces an empty value with the type's default and an invalid value with the default
        /// derived from that value, and tells the store each time a value is changed.
        /// </summary>
        private void Normalize()
        {
            // if the attribute has null value and it has default value assigned we should persist this value automatically
            if (string.IsNullOrEmpty(IntrinsicValue))
            {
                // When the default is itself empty, nothing is written and the store is not told.
                // Example: value "" with default "0" becomes "0".
                if (!mStore.getTypeAdaptor(TypeId).GetDefault(string.Empty).Equals(IntrinsicValue))
                {
                    IntrinsicValue = mStore.getTypeAdaptor(TypeId).GetDefault(string.Empty);

                    Dus.Trace2("Normalized attribute :" + Name + " value set :" + Value4Logging);
                    mStore.AttributeValueIsNormalized();
                }
            }
            else
            {
                Dus.Trace2("Checking value for attribute:" + Name + " value set :" + Value4Logging);
                // if the attribute has some value we should check for validness
                if (!mStore.getTypeAdaptor(TypeId).IsValidValue(IntrinsicValue))
                {
                    Dus.Trace2("Invalid value detected for attribute:" + Name + " value :" + Value4Logging);

                    // The invalid value is passed to GetDefault, so the adaptor can choose a
                    // default based on what was stored.
                    IntrinsicValue = mStore.getTypeAdaptor(TypeId).GetDefault(IntrinsicValue);

                    Dus.Trace2("Default value set for attribute:" + Name + " value set :" + Value4Logging);
                    mStore.AttributeValueIsNormalized();
                }
            }
        }

        public static PersistDomNode Create(PersistStore store, int id, AttributeProperties props)
        {
            // Creates a detached attribute element named by the label for the id; the label lookup
            // goes through the static store field.
            var item = new PersistDomNode(store, id, mStore.AttributeAdaptor.GetLabelValue(id), false);
            item.mProperties.SetAttributeProperties(props);
            return item;
        }

        public static PersistDomNode Create(PersistStore store, int id, ResourceProperties props)
        {
            // Same as the attribute overload, but the element name comes from the resource
            // adaptor's label and the node is flagged as a resource.
            var item = new PersistDomNode(mStore, id, mStore.ResourceAdaptor.GetLabelValue(id), true);
            item.mProperties.SetResourceProperties(props);
            return item;
        }

        #endregion Constructors

        #region Reference counting

        public int GetReferenceCount()
        {
            return mSessionReferenceCounter;
        }

        public int Increment()
        {
            return Interlocked.Increment(ref mSessionReferenceCounter);
        }

        public int Decrement()
        {
            // The assert comes before the decrement, so a count already at zero is reported.
            Dus.Assert(mSessionReferenceCounter > 0, "Invalid node count");
            return Interlocked.Decrement(ref mSessionReferenceCounter);
        }

        #endregion Reference counting

        #region Props

        public string Name
        {
            get { return mNode.Name; }
        }

        public int ObjectId
        {
            get { return mObjectId; }
        }

        public int TypeId
        {
            get { return mTypeId; }
        }

        public string IntrinsicValue
        {
            get
            {
                // Temporary attributes read from and write to mTemporary, while all other nodes
                // use the element's inner text.
                if (mProperties.IsTemporary) return mTemporary;

                return mNode.InnerText;
            }
            set
            {
                if (mProperties.IsTemporary)
                {
                    mTemporary = value;
                    return;
                }
                mNode.InnerText = value;
            }
        }

        public string Value4Logging
        {
            get
            {
                // Secret values are masked as "xxx", so trace output never contains them.
                if (mProperties.IsSecret)
                    return "xxx";
                return IntrinsicValue;
            }
        }

        public IProperties Properties
        {
            get { return mProperties; }
        }

        public string Path
        {
            get { return mPath; }
        }

        public IPersistDomNode Parent
        {
            get { return mParent; }
            set
            {
                // Assigning a parent also fixes the path. Example: under a parent with path
                // "net/eth0", a node named "ip" gets "net/eth0/ip"; a direct child of the root
                // gets just its own name.
                Dus.Assert(value != null, "child always has a parent");

                mParent = value;

                // root node properties  @ ""
                if (mParent != mStore.Root)
                    mPath = mParent.Path + "/" + Name;
                else
                    mPath = Name;
            }
        }

        public bool IsResource
        {
            get { return mIsResource; }
        }

        #region Delete related properties

        public bool MarkedForRemoval
        {
            get { return mMarkForRemovalFlag; }
        }

        public void SetMarkedForRemoval(bool removeAllNeighbours)
        {
            // Only the first call has any effect, so marking a node twice neither moves it again
            // nor changes the flag back.
            if (!mMarkForRemovalFlag)
            {
                // Allow this node to be cleaned up
                mMarkForRemovalFlag = true;

                if (!removeAllNeighbours)
                {
                    // Put the node to the end of the cleanup list so
                    // that children are being cleaned up before parents.
                    mStore.MoveToEnd(this);
                }
            }
        }

        #endregion Delete related properties

        public XmlElement Node
        {
            get { return mNode; }
        }

        #endregion Props

        #region Common

        /// <summary>
        /// When the child is not yet a live child, it is linked into the child list and its element
        /// is appended under this element; otherwise only its parent and path are refreshed.
        /// </summary>
        private void PrepareChild(PersistDomNode child, bool appendToXml = true)
        {
            if (!ContainsChild(child))
            {
                // AddChild will set the correct parent
                AddChildWithOutXmlUpdate(child);
                // The child element must be appended to the XML document in the
                // correct order. Child elements that are explicitly created will
                // have been appended to the xml tree in the correct order already.
                // Child elements that are created implicitely, though, need to
                // be added at the end of the sibling nodes.
                mNode.AppendChild(child.Node);
            }
            else
                child.Parent = this;
        }

        // Helper: AddChild and AddChildWithOutXmlUpdate
        public void AddChildWithOutXmlUpdate(IPersistDomNode child)
        {
            // The parent is set first so that the child's path is computed before it is linked
            // into the list.
            child.Parent = this;
            AddChildPerformance(child);
        }

        public void TriggerResourceUpdatedNotification()
        {
            // Tells the store's callbacks that this node itself was updated, using this node as
            // both the source and the changed resource.
            OnResourceChanged(ResourceCoreNotifyType.Updated, this);
        }

        #endregion Common

        #region Interface IPersistDomNode Resource methods

        public IPersistDomNode GetChildResource(int id, out bool success)
        {
            Dus.Trace3("GetChildResource: " + id);
            IPersistDomNode item;
            // Finds the first live resource child with the given type id; on a miss, success is
            // false and the invalid instance is returned.
            success = GetPersistChildByTypeId(Children.Unremoved(), id, out item, true);
            return item;
        }

        // id and attrValue are knownn, gets the node
        public IPersistDomNode GetChildResourceByAttributeValue(int id, string value, out bool success, bool convertValue = true)
        {
            Dus.Trace3(string.Format("GetChildResourceByAttributeValue: {0} , {1}", id, value));
            // Searches each direct child's own children for an attribute with the id and value,
            // and returns the direct child, not the attribute. Example: a child holding attribute
            // 7 with value "a" is returned for (7, "a").
            success = false;

            //first level children
            foreach (PersistDomNode node in Children.Unremoved())
            {
                // get all child resources in Nth  level and perform search 

                IEnumerable<IPersistDomNode> children = node.Children;

                // success is overwritten on each pass, so it ends false when no child matches.
                GetResourceByAttributeValue(children.Unremoved(), id, value, out success, convertValue);

                if (success)
                    return node;
            }

            return InvalidPersistDomNode.InvalidInstance;
        }


        // id:nameOfResource, attrValue:= sesario key , returns a resource of type containingResource & its sibling nodes ( term parents)
        private IPersistDomNode GetResourceByAttributeValue(IEnumerable<IPersistDomNode> children, int attrId, string attrValue, out bool success, bool convertValue = true)
        {
            // Only attribute children with a matching type id are compared; the value is converted
            // to client form first unless convertValue is false.
            success = false;
            // perform a linear search with conditions 
            // type Id should match 
            // value for that attribute type should be matched 

            foreach (PersistDomNode attr in GetPersistChildrenByTypeId(children, attrId, false))
            {
                // make sure attrType given is a attribute of current node 

                string val = convertValue ? ConvertPersistedValue(attrId, attr.Node.Name, attr.IntrinsicValue) : attr.IntrinsicValue;
                // Uses string.Equals, so the comparison is case-sensitive and culture-free.
                if (val.Equals(attrValue))
                {
                    success = true;
                    return attr;
                }
            }

            return InvalidPersistDomNode.InvalidInstance;
        }

        public IPersistDomNode GetFirstChildResource(out bool success)
        {
            Dus.Trace3("GetFirstChildResource: ");

            IPersistDomNode resource;
            // Together with GetNextChildResource, this lets a caller step through the live
            // resource children in list order.
            success = GetFirstPersistChild(Children.Unremoved(), out resource, true);
            return resource;
        }

        public IPersistDomNode GetNextChildResource(IPersistDomNode current, out bool success)
        {
            Dus.Trace3("GetNextChildResource: ");

            IPersistDomNode resource;
            // Passing null as current returns the first resource child.
            success = GetNextPersistChild(Children.Unremoved(), current, out resource, true);
            return resource;
        }

        public bool AddChild(IPersistDomNode newResource)
        {
            Dus.Trace3("Add child resource: " + newResource);
            // A node that is already registered in the store is refused; otherwise it is
            // registered only when this node is itself registered, so a tree built off-store stays
            // unregistered until it is attached.
            return (!mStore.Exists(newResource.ObjectId)) && AddChildInternal(newResource as PersistDomNode, mStore.Exists(mObjectId));
        }

        public IPersistDomNode CreateChildResource(int id, ResourceProperties properties, out bool success)
        {
            Dus.Trace3(string.Format("CreateChildResource: {0}", id));
            success = false;
            // The new resource is registered and announced only when this node is in the store; an
            // unregistered parent just attaches it, and success is then always true.
            Dus.Assert(mStore.IsResourceId(id), "Id value is not of resource type: " + id);
            var resource = Create(mStore, id, properties);
            if (mStore.Exists(ObjectId))
            {
                success = AddChildInternal(resource, true);
            }
            else
            {
                PrepareChild(resource);
                success = true;
            }
            return resource;
        }

        public int GetNofChildResources(bool countResources = true)
        {
            var result = 0;
            foreach (var child in Children.Unremoved())
            {
                // With countResources false, the count is of attribute children instead.
                if (child.IsResource == countResources)
                    result++;
            }
            return result;
        }

        public IPersistDomNode GetParentResource(out bool success)
        {
            // Only the root, or a node that was never attached, has no parent; the invalid
            // instance is returned in that case.
            success = mParent != null;
            return success ? mParent : InvalidPersistDomNode.InvalidInstance;
        }

        public int GetResourceId()
        {
            Dus.Trace3("GetResourceId: " + mTypeId);
            return mTypeId;
        }

        public string GetResourcePath()
        {
            Dus.Trace3("GetResourcePath:" + mPath);
            return mPath;
        }

        public void RemoveAllChildResources()
        {
            Dus.Trace3("RemoveAllChildResources");
            // The list is copied because RemoveNode and Clean can unlink entries from
            // mChildrenList during the loop. Attribute children are removed too, and
            // removeAllNeighbours is true, so no node is moved in the cleanup order.
            var childs = new List<IPersistDomNode>(Children);
            foreach (PersistDomNode child in childs)
                RemoveNode(child, true);
        }

        public bool RemoveChildResource(IPersistDomNode resourceToDelete)
        {
            Dus.Trace3("RemoveChildResource: " + resourceToDelete);
            var res= false;
            IPersistDomNode temp;
            // The object id lookup does not check the resource flag, so any live child with that
            // id is removed.
            if (GetPersistChildByObjectId(Children.Unremoved(), resourceToDelete.ObjectId, out temp))
                res = RemoveNode(temp as PersistDomNode, false); // don't remove all siblings since we have to remain together
            return res;
        }

        public bool RemoveChildResourceByAttributeValue(int id, string value)
        {
            bool success;
            // Removes the direct child that holds the matching attribute, not the attribute
            // itself.
            var temp = GetChildResourceByAttributeValue(id, value, out success, true);
            if (success)
               success = RemoveNode(temp as PersistDomNode, false); // don't remove all siblings since we have to remain together
            return success;
        }


        public bool ReplaceChildResource(IPersistDomNode orgResource, IPersistDomNode newResource)
        {
            // Both arguments are cast to PersistDomNode, so the replacement works only with nodes
            // of this class.
            return ReplaceChildInternal(orgResource as PersistDomNode, newResource as PersistDomNode);
        }



        #endregion

        #region Query

        public bool HasChildResource(int id)
        {
            IPersistDomNode temp;
            return GetPersistChildByTypeId(Children.Unremoved(), id, out temp, true);
        }

        public bool HasParentResource()
        {
            return mParent != null;
        }

        // recursively checks all levels for MarkedForRemoval flag
        public bool IsParentAlive()
        {
            // Walks up the ancestors one by one and returns false as soon as one is marked for
            // removal; reaching the root returns true.
            if (HasParentResource())
            {
                if (mParent.MarkedForRemoval)
                    return false;

                return mParent.IsParentAlive();
            }
            return true;
        }

        public bool IsContainedBy(int parentObjectId)
        {
            if (HasParentResource())
            {
                // Checks every ancestor, not only the direct parent, so a node is contained by its
                // grandparent as well.
                if (mParent.ObjectId == parentObjectId)
                    return true;
                return Parent.IsContainedBy(parentObjectId);
            }
            return false;
        }

        #endregion

        #region Attribute handling

        public IPersistDomNode GetAttribute(int id, out bool success)
        {
            IPersistDomNode item;
            success = GetPersistChildByTypeId(Children.Unremoved(), id, out item, false);
            return item;
        }

        public bool CreateAttribute(AttributeItem attrItem)
        {
            Dus.Trace2("CreateAttributes() id " + attrItem.Id + " value " + (attrItem.Properties.Secret == true ? "xxx" : attrItem.Value) + " secret " + attrItem.Properties.Secret);

            // Updates the attribute when it exists; otherwise creates it, registering it in the
            // store only when this node is already there.
            return SetAttributePropertiesAndValue(attrItem, mStore.Exists(ObjectId));            
        }

        public bool DeleteAttribute(int attrId)
        {
            Dus.Trace3("DeleteAttribute() id " + attrId);
            var res = false;
            IPersistDomNode temp;
            if (GetPersistChildByTypeId(Children.Unremoved(), attrId, out temp, false))
                res = RemoveNode(temp as PersistDomNode, false); // don't remove all siblings since we have to remain together
            return res;
        }

        /// <summary>
        /// Called on Attr level.
        /// </summary>
        public bool GetMultipleAttribute(List<int> ids, out List<AttributeItem> attrValues)
        {
            Dus.Trace3("GetMultipleAttributes()");
            // Ids that are not found are skipped, so the list may be shorter than ids and keeps
            // the order of the ids that were found; the result is true only when all were found.
            attrValues = new List<AttributeItem>();

            foreach (var id in ids)
            {
                AttributeItem temp;
                if (GetAttributePropertiesAndValue(id, out temp))
                    attrValues.Add(temp);
            }

            return (attrValues.Count == ids.Count);
        }

        public bool GetMultipleAttributeByPath(List<string> paths, out List<AttributeItem> attrValues)
        {
            var res = false;
            attrValues = new List<AttributeItem>();

            foreach (var attrpath in paths)
            {
                Dus.Trace3("GetMultipleAttributeByPath(), path: " + attrpath);
                // Each path is resolved relative to this node; res is overwritten on every pass.
                var node = mStore.GetNodeByComplexQuery(attrpath, out res, this);

                if (res)
                {
                    Dus.Assert(!node.Properties.IsSecret, "Cannot read secret attributes this way.");
                    attrValues.Add(CreateAttributeItem(node));
                }
            }
            return attrValues.Count == paths.Count;
        }

        public bool SetAttributeByPath(AttributeItemByPath item)
        {
            Dus.Trace3("SetAttributeByPath()");
            var ret = false;
            // The path is resolved relative to this node, and the value is converted from client
            // form and not flagged as deprecated.
            var node = mStore.GetNodeByComplexQuery(item.Path, out ret, this);

            if (ret) 
                ret = node.SetAttributeValue(item.Value, true, false);
            return ret;
        }


        public string GetAttributeValue(bool convert, bool secret = false)
        {
            Dus.Assert(!mIsResource, "cannot call method <GetAttributeValue()> on a resource");
            // The non-short-circuit | lets a secret attribute through only when the caller passes
            // secret true.
            Dus.Assert(!mProperties.IsSecret | secret, "Cannot call method <GetAttributeValue()> on secret attribute: " + this.Name);
            if (convert == false)
                return IntrinsicValue;
            return ConvertPersistedValue(mTypeId, mNode.Name, IntrinsicValue);
        }

        /// <summary>
        /// A read-only attribute keeps its value, is only traced, and makes the method return
        /// false. Otherwise the value is stored and the parent is told, but only if the stored text
        /// changed and the attribute raises notifications.
        /// </summary>
        public bool SetAttributeValue(string value, bool convert, bool deprecated, bool secret = false)
        {
            var ret = false;
            Dus.Assert(!mIsResource, "Cannot call method <SetAttributeValue()> on a resource: " + Name);
            Dus.Assert(!mProperties.IsSecret | secret, "Cannot call method <SetAttributeValue(secret:=false)> on secret attribute: " + Name);



            if (mProperties.IsReadOnly)
                Dus.Trace2(string.Format("Warning ! attribute {0} is readonly, value remains {1}", Name, Value4Logging));
            else
            {
                ret = true;
                // A null value counts as empty, so the later Equals call never runs on null.
                var oldValue = IntrinsicValue == null ? string.Empty : IntrinsicValue;
                if (convert)
                    IntrinsicValue = ConvertClientValue(mTypeId, mNode.Name, value);
                else
                {
                    // The raw value is passed through ToClient here, but the result is discarded
                    // and the value is stored exactly as given.
                    ConvertPersistedValue(mTypeId, mNode.Name, value);
                    IntrinsicValue = value;
                }

                // Example: if the stored text is "5" and the converted new value is also "5", no
                // callback is raised.
                if (!oldValue.Equals(IntrinsicValue) && Properties.RaiseNotification)
                {
                    Parent.OnAttributeChanged(this, deprecated);
                }
            }
            return ret;
        }

        public string GetStringAttributeUnconverted(int id, out bool success)
        {
            var value = string.Empty;
            success = false;
            
            IPersistDomNode node;
            // Returns the raw persisted text without conversion, and an empty string when no such
            // attribute exists.
            if (GetPersistChildByTypeId(Children.Unremoved(), id, out node, false))
            {
                Dus.Assert(!node.Properties.IsSecret, "Cannot call method GetStringAttributeUnconverted() on secret attribute: " + this.Name);

                value = node.IntrinsicValue;
                success = true;
            }
            return value;
        }

        public bool GetStringAttribute(int id, out string attrValue, bool secret = false)
        {
            var success = false;
            attrValue = "";

            // On a resource, the attribute child with the id is looked up; on an attribute, the
            // node converts its own value using the id it was given.
            if (mIsResource)
            {
                IPersistDomNode node;
                if (GetPersistChildByTypeId(Children.Unremoved(), id, out node, false))
                {
                    Dus.Assert(!node.Properties.IsSecret || secret, "Cannot call method GetStringAttribute(secret:=false) on attribute: "  + Name + " because it is secret");
                    attrValue = ConvertPersistedValue(id, node.Node.Name, node.IntrinsicValue);
                    success = true;
                }
                else
                {
                    Dus.Trace2(string.Format("Cannot find attribute :{0} in resource :{1} on path :{2}", id, Name, Path));
                }
            }
            else
            {
                attrValue = ConvertPersistedValue(id, mNode.Name, IntrinsicValue);
                success = true;
            }
            return success;
        }


        // gets the value of the attribute on path.
        public bool GetStringAttributeByPath(string idPath, out string attrValue)
        {
            var res = false;
            attrValue = string.Empty;
            // Converted to client form through GetAttributeValue, whose checks refuse secret
            // attributes.
            var node = mStore.GetNodeByComplexQuery(idPath, out res, this);

            if (res)
                attrValue = node.GetAttributeValue(true);

            return res;
        }


        public IPersistDomNode GetChildResourceByPath(string resourceIdPath, out bool success)
        {
            success = false;
            // Success becomes false when the path resolves to an attribute rather than a resource,
            // and the invalid instance is then returned.
            var node = mStore.GetNodeByComplexQuery(resourceIdPath, out success, this);
            if (success)
                success = node.IsResource;

            Dus.Assert(success, "Invalid node usage entered");

            if (!success)
                return InvalidPersistDomNode.InvalidInstance;

            return node;
        }

        #endregion 

        #region Attribute handling - Support methods

        private string ConvertPersistedValue(int typeId, string name, string value)
        {
            // The conversion depends only on the adaptor chosen for the type id.
            return mStore.getTypeAdaptor(typeId).ToClient(typeId, value);
        }

        public bool HasAttribute(int id)
        {
            IPersistDomNode temp;
            return GetPersistChildByTypeId(Children.Unremoved(), id, out temp, false);
        }

        public bool SetAttribute(AttributeItem item)
        {
            // Unlike CreateAttribute, a newly created attribute is never registered in the store
            // here.
            return SetAttributePropertiesAndValue(item, false);
        }

        public bool SetStringAttribute(int id, string value, bool deprecated, bool convert = true, bool secret = false)
        {
            var ret = false;
            IPersistDomNode attribute;
            // Returns false when there is no attribute child with the id, or when the attribute is
            // read-only.
            if (GetPersistChildByTypeId(Children.Unremoved(), id, out attribute, false))
                ret = attribute.SetAttributeValue(value, convert, deprecated, secret);

            return ret;
        }

        private string ConvertClientValue(int typeId, string name, string value)
        {
            return mStore.getTypeAdaptor(typeId).FromClient(typeId, value);
        }

        private void ResortMarkedChildren()
        {
            // Depth first: each child is moved to the end before its own children, so descendants
            // finish later in the store's order than their ancestors.
            foreach (PersistDomNode child in Children)
            {
                mStore.MoveToEnd(child);
                child.ResortMarkedChildren();
            }
        }

        private bool AddChildInternal(PersistDomNode node, bool register, bool fireEvent = true)
        {
            var res = true;

            // Attaches the node, then registers it when register is true and raises Added for a
            // resource. It repeats this for the node's own children with events off, so only the
            // top node is announced.
            Dus.Assert(ObjectId != node.ObjectId, "cannot add child to same child");

            PrepareChild(node);

            if (register)
            {
                // Start tracking the object
                mStore.RegisterNewNode(node);

                // If the parent is already marked for removal then we are
                // reintroducing a removed object. We need to tell that object
                // that it is alive again, along with all its children.
                if (MarkedForRemoval)
                    node.SetMarkedForRemoval(false);

                // If this child object is a resource then we trigger a callback to the client in order
                // to notify the client about the new resource that we just added. 
                if (fireEvent)
                    if(node.IsResource)
                       OnResourceChanged(ResourceCoreNotifyType.Added, node);
            }

            // Add the children of this node as well
            foreach (PersistDomNode child in node.Children.Unremoved())
            {
                // For a child that is already linked, PrepareChild only refreshes its parent and
                // path, so paths below the added node are rebuilt. res keeps the last child's
                // result.
                res = node.AddChildInternal(child, register, false);
            }

            return res;
        }

        private bool ContainsChild(PersistDomNode child)
        {
            // A child that is in the dictionary but marked for removal does not count as
            // contained.
            return (mChildrenDictionary.ContainsKey(child.ObjectId) && !child.MarkedForRemoval);
        }

        private void AddChildPerformance(IPersistDomNode child)
        {
            mChildrenList.AddLast(child);
            // Both collections are updated together; the dictionary keeps the LinkedListNode so
            // that removal can find the entry without scanning the list.
            mChildrenDictionary.Add(child.ObjectId, mChildrenList.Last);
        }

        private void RemoveChildPerformance(IPersistDomNode child)
        {
            mChildrenList.Remove(mChildrenDictionary[child.ObjectId]);
            mChildrenDictionary.Remove(child.ObjectId);
        }

        private bool RemoveNode(PersistDomNode child, bool removeAllNeighbours)
        {
            var res = false;
         
            // Already marked children are skipped and give false, so removing a node twice has no
            // second effect.
            if (!child.MarkedForRemoval)
            {
                // remove the object given and marks it
                child.SetMarkedForRemoval(removeAllNeighbours);

                // Remove the node from its parent's node
                mNode.RemoveChild(child.Node);

                // If we are deleting a resource then trigger a callback to the client in order
                // to notify the client about the resource we just deleted.
                if (child.IsResource)
                    OnResourceChanged(ResourceCoreNotifyType.Removed, child); // note that the removal event is fired only when the top most nodes is removed, not for each child object removed

                // recursively call marked for removal on all children
                child.Clean();
                res = true;
            }
            return res;
        }

        // remove all sibling nodes recursively , note: if a node continues to have a reference it will not be removed
        // we are removing memory not disk persistency here

        public void Clean() // all markedchildren => Del
        {
            // Marks every child without moving it in the cleanup order. When no session holds this
            // node, it unlinks the node from its parent, unregisters it, lets the client release
            // native resources and then cleans the children, so a whole unreferenced subtree is
            // removed.
            if (MarkedForRemoval)
            {
                var children = new List<IPersistDomNode>(Children);
                foreach (PersistDomNode child in children)
                    child.SetMarkedForRemoval(true);

                // While the count is above zero, the node and its marked children stay linked, and
                // its children are not cleaned.
                if (mSessionReferenceCounter == 0)
                {
                    // Remove this node from the parent's children list
                    (Parent as PersistDomNode).RemoveChildPerformance(this);


                    // Stop tracking this object
                    mStore.UnregisterNode(this);

                    // Allow client (mainly C#) to free native resources
                    mStore.Callbacks.NodeCleanup(this);

                    // children also can clean up 
                    foreach (PersistDomNode child in children)
                        child.Clean();
                }
            }
        }

        // we created a new domnode without objectid id's, when this method is done all objects have unique ids  
        private void UpdateChildInternal()
        {
            // Registers every live descendant of a new subtree, asserting that none is already in
            // the store, and resets each parent so that paths follow the new position.
            foreach (PersistDomNode child in Children.Unremoved())
            {
                Dus.Assert(!mStore.Exists(child.ObjectId), "Object already exists in storage:" + child);
                child.Parent = this;
                mStore.RegisterNewNode(child);

                child.UpdateChildInternal();
            }
        }

        /// <summary>
        /// The new child is registered with its subtree and linked in, and its element takes the
        /// old one's place in the XML. The old child is marked and moved to the end of the cleanup
        /// list, but stays in the child list.
        /// </summary>
        private bool ReplaceChildInternal(PersistDomNode orgChild, PersistDomNode newChild)
        {
            var res = false;
            Dus.Assert(mStore.Exists(orgChild.ObjectId), "Cannot replace an object that does not exist");
            Dus.Assert(orgChild.Parent.ObjectId == ObjectId, "Parent doesn't contain this child resource");
            Dus.Assert(!mStore.Exists(newChild.ObjectId), "Cannot replace an existing node in the tree");

            // When the original child is already marked, nothing is replaced and false is
            // returned.
            if (!orgChild.MarkedForRemoval)
            {
                newChild.Parent = this;
                mStore.RegisterNewNode(newChild); // register new child to assign new object id

                newChild.UpdateChildInternal(); // for all child of new child, assign new object id, etc

                AddChildPerformance(newChild);

                orgChild.SetMarkedForRemoval(false);

                mNode.ReplaceChild(newChild.Node, orgChild.Node);

                Diagnostics.Trace2("On resource changed update org:" + orgChild.mObjectId + " -> new:" + newChild.mObjectId); 
                // The Replaced event carries the new child.
                OnResourceChanged(ResourceCoreNotifyType.Replaced, newChild);
                res = true;
            }
            return res;
        }

        #endregion


        #region Notification

        public bool DeprecatedForceAttributeChanged(int attrId)
        {
            var ret = false;
            // Raises an attribute-changed callback for an existing attribute even when its value
            // has not changed; the deprecated flag is false.
            var attribute = GetAttribute(attrId, out ret);

            if (ret)
                OnAttributeChanged(attribute, false);
            return ret;
        }

        /// <summary>
        /// Returns all attributes in a resource so that they can be assigned to a fieldset in a new resource.
        /// </summary>
        public List<AttributeItem> GetAllAttributes(bool convert)
        {
            var children = new List<AttributeItem>();
            foreach (PersistDomNode child in Children.Unremoved())
            {
                // Only attribute children are collected, and secret ones trip the assert.
                if (!child.IsResource)
                {
                    Dus.Assert(!child.Properties.IsSecret, "Cannot read secret attributes this way.");
                    children.Add(CreateAttributeItem(child, convert));
                }
            }

            return children;
        }

        public IList<IPersistDomNode> GetAllChildResources()
        {
            var children = new List<IPersistDomNode>();
            foreach (PersistDomNode child in Children.Unremoved())
            {
                if (child.IsResource)
                {
                    Dus.Assert(child != InvalidPersistDomNode.InvalidInstance, "Invalid node usage entered");
                    children.Add(child);
                }
            }

            return children;
        }
#endregion


        #region Internal Common methods

        // called from current node to call the calback on parent node 
        public void OnAttributeChanged(IPersistDomNode attributeChanged, bool deprecated)
        {
            // The changed attribute's value is converted to client form; an integer value is added
            // only for integer-kind types and is 0 otherwise. This node, as the parent, is passed
            // to the callback.
            var valueAsString = ConvertPersistedValue(attributeChanged.TypeId, attributeChanged.Name, attributeChanged.IntrinsicValue);


            var valueAsInteger = 0;
            var typeAdaptor = mStore.getTypeAdaptor(attributeChanged.TypeId);
            if (typeAdaptor.IsIntegerKind())
            {
                valueAsInteger = typeAdaptor.ToInteger(valueAsString);
            }

            mStore.Callbacks.AttributeChanged(attributeChanged, this, valueAsString, valueAsInteger, typeAdaptor.IsIntegerKind(), deprecated);
        }

        public void OnResourceChanged(ResourceCoreNotifyType eventType, IPersistDomNode resourceChanged)
        {
            // This node is reported as the source, along with the changed resource.
            mStore.Callbacks.ResourceChanged(this, eventType, resourceChanged);
        }


        public bool HasNotifyableAttributes()
        {
            // Checks every live child, resource or attribute, and returns true for the first one
            // that raises notifications and is not secret.
            foreach (PersistDomNode child in Children.Unremoved())
            {
                if (child.Properties.RaiseNotification)
                    if(!child.Properties.IsSecret)
                        return true;
            }
            return false;
        }

        #endregion


        #region Support methods
        private bool GetPersistChildByObjectId(IEnumerable<IPersistDomNode> children, int objectId, out IPersistDomNode node)
        {
            // On a miss, node stays the invalid instance and the assert after the loop fires.
            node = InvalidPersistDomNode.InvalidInstance;
            foreach (PersistDomNode child in children)
                if (child.ObjectId == objectId)
                {
                    node = child;
                    return true;
                }

            Dus.Assert(node != InvalidPersistDomNode.InvalidInstance, "Invalid node usage entered");
            return false;
        }

        private IList<IPersistDomNode> GetPersistChildrenByTypeId(IEnumerable<IPersistDomNode> children, int typeId, bool isResource = true)
        {
            var ret = new List<IPersistDomNode>();
            // Unlike GetPersistChildByTypeId, this returns every match, in list order.
            foreach (PersistDomNode child in children)
                if (child.IsResource == isResource)
                {
                    if (child.TypeId == typeId)
                        ret.Add(child);
                }
            return ret;
        }

        private bool GetPersistChildByTypeId(IEnumerable<IPersistDomNode> children, int typeId, out IPersistDomNode node, bool isResource)
        {
            node = InvalidPersistDomNode.InvalidInstance;
            foreach (PersistDomNode child in children)
                if (child.IsResource == isResource)
                {
                    if (child.TypeId == typeId)
                    {
                        node = child;
                        return true;
                    }
                } 
            return false;
        }

        private bool GetFirstPersistChild(IEnumerable<IPersistDomNode> children, out IPersistDomNode node, bool isResource)
        {
            node = InvalidPersistDomNode.InvalidInstance;
            foreach (PersistDomNode child in children)
            {
                if (child.IsResource == isResource)
                {
                    node = child;
                    return true;
                }
            }
            return false;
        }

        //the current, referenced child ,and fetch the next one , note: print all childs from root with these 2 methods 
        private bool GetNextPersistChild(IEnumerable<IPersistDomNode> children, IPersistDomNode current, out IPersistDomNode node, bool isResource)
        {
            // Example: with resource children A, B and C, current B gives C; current C, or a node
            // that is not in the list, gives false; null gives A.
            node = InvalidPersistDomNode.InvalidInstance;
            var selected = false;


            if (current == null)
                selected = true;


            foreach (PersistDomNode child in children)
            {
                if (child.IsResource == isResource)
                {
                    if (!selected)
                    {
                        if (child == current && !selected)
                            selected = true;
                    }
                    else
                    {
                        node = child;
                        return true;
                    }
                }
            }
            return false;
        }

        #endregion Support methods

        #region new methods

        /// <summary>
        /// Changes only the value, converted from client form; the properties stay as they are.
        /// </summary>
        public bool SetAttributeValueOnly(AttributeItem item)
        {
            var ret = false;        

            IPersistDomNode attributeNode;
            if (this.GetPersistChildByTypeId(Children.Unremoved(), item.Id, out attributeNode, false))    
                ret = attributeNode.SetAttributeValue(item.Value, true, false);
            return ret;
        }

        public bool SetAttributeValueOnly(AttributeItemByPath item)
        {
            var ret = false;
            // The path is resolved relative to this node; false is returned when nothing is found
            // or the attribute is read-only.
            var attributeNode = mStore.GetNodeByComplexQuery(item.Path, out ret, this);
            
            if (ret)
                ret = attributeNode.SetAttributeValue(item.Value, true, false);
            return ret;
        }

        /// <summary>
        /// An existing attribute gets a new value and properties. A missing one is created with its
        /// value converted from client form and set directly, which skips the read-only check and
        /// any notification; addToStore decides whether it is registered or only attached.
        /// </summary>
        private bool SetAttributePropertiesAndValue(AttributeItem item, bool addToStore)
        {
            var ret = false;
            IPersistDomNode attributeNode;
            if (GetPersistChildByTypeId(Children.Unremoved(), item.Id, out attributeNode, false))
            {
                ret = SetAttribute(attributeNode, item.Properties, item.Value);
            }
            else
            {
                attributeNode = Create(mStore, item.Id, item.Properties);
                attributeNode.IntrinsicValue = ConvertClientValue(item.Id, attributeNode.Node.Name, item.Value);

                if (addToStore)
                    ret = AddChildInternal(attributeNode as PersistDomNode, true);
                else
                {
                    PrepareChild(attributeNode as PersistDomNode);
                    ret = true;
                }
            }
            return ret;
        }

        private bool GetAttributePropertiesAndValue(int id, out AttributeItem item)
        {
            var ret = false;
            item = null;
            IPersistDomNode attributeNode;
            if (GetPersistChildByTypeId(Children.Unremoved(), id, out attributeNode, false))
            {
                // Secret attributes trip the assert and are not copied out this way.
                Dus.Assert(!attributeNode.Properties.IsSecret, "Cannot read secret attributes this way.");
                item = CreateAttributeItem(attributeNode);
                ret = true;
            }

            return ret;
        }

        private AttributeItem CreateAttributeItem(IPersistDomNode attributeNode, bool convert = true)
        {
            // The attribute must have a parent, because the parent's object id is read here.
            return new AttributeItem()
            {
                Id = attributeNode.TypeId,
                ParentId = attributeNode.Parent.ObjectId,
                Properties = attributeNode.Properties.GetAttributeProperties(),
                Value = convert ? ConvertPersistedValue(attributeNode.TypeId, attributeNode.Node.Name, attributeNode.IntrinsicValue) : attributeNode.IntrinsicValue
            };
        }

        private bool SetAttribute(IPersistDomNode attribute, AttributeProperties props, string value) 
        {
            // The value is written before the new properties are applied, so the old read-only and
            // notification settings decide this write.
            var ret = attribute.SetAttributeValue(value, true, false);

            attribute.Properties.SetAttributeProperties(props);

            return ret;
        }

        #endregion

        public override string ToString()
        {
            var result = new StringBuilder();

            // Name and path end with a line break, so the output spans several lines; the value is
            // masked for secret attributes.
            result
                .Append(" R:").Append(MarkedForRemoval ? "1" : "0")
                .Append(" objectId:").AppendFormat("{0}", mObjectId)
                .Append(" typeId:").AppendFormat("{0}", mTypeId)
                .Append(" name:").AppendLine(mNode.Name)
                .Append(" path:").AppendLine(mPath)
                .Append(" value:").Append(Value4Logging);
            if (mParent != null)
            {
                result
                    .Append(" parent:").AppendLine(mParent.Node.Name);
            }
            return result.ToString();
        }
    }
}
