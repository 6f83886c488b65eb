/*
 * Indexes a persisted XML document as a tree of resource and attribute nodes and answers lookups
 * on it. At construction, Initialize walks the document depth-first, adapting RES_ elements into
 * resource nodes and ATTR_ elements into attribute nodes under the nearest enclosing resource. It
 * registers each node in two indexes, one by object id and one by path, where several nodes may
 * share a path. The first RES_ element becomes the root, which is held apart from the id index and
 * handled separately by lookups. Complex queries are parsed into path steps with optional
 * attribute filters and resolved against the path index, narrowing by containment at each step.
 */
namespace Ixvera.ctlrsvc.Persist.Core
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using System.Xml;
    using IFace.AO;
    using IFace.Persisti;
    using Proglibs.Dus;
    using Utility;

    public class PersistStore
    {
        /// <summary>
        /// Element-name prefixes that mark resources and attributes while the document is loaded.
        /// </summary>
        private const string RES_PREFIX = "RES_";
        private const string ATTR_PREFIX = "ATTR_";
        /// <summary>
        /// Prefix skipped at the start of a complex query before parsing begins.
        /// </summary>
        private const string REM_PREFIX = "rem:/";
        private readonly ICoreResourceFactory mCore;
        private readonly IEnumAdaptor mResourceAdaptor;
        private readonly IEnumAdaptor mAttributeAdaptor;
        private readonly ITypeAdaptors mTypeAdaptors;

        private readonly IPersistCoreCallbacks mCallbacks;

        /// <summary>
        /// Registered nodes keyed by object id; loading never adds the root here, so lookups test
        /// for it first and ObjectCount adds one for it.
        /// </summary>
        private readonly IDictionary<Int32, IPersistDomNode> mNodeStore =
            new Dictionary<Int32, IPersistDomNode>();

        /// <summary>
        /// Nodes grouped by path in one PersistChildReferences per path; an entry is dropped when
        /// its list reports no nodes left.
        /// </summary>
        private readonly IDictionary<string, PersistChildReferences> mResourceAttributeNodeStore =
            new Dictionary<string, PersistChildReferences>();

        private readonly XmlDocument mDoc;
        /// <summary>
        /// Set during Initialize from the first RES_ element; Clean replaces it with the invalid
        /// placeholder node.
        /// </summary>
        private IPersistDomNode mRoot;
        /// <summary>
        /// A default active object is created here; the four-argument constructor replaces it
        /// afterwards.
        /// </summary>
        private readonly IActiveObject mActiveObject = ActiveObjectFactory.CreateActiveObject();

        /// <summary>
        /// Create PersistStore and adapt resources and attributes
        /// defined in the xml configuration file.
        /// </summary>
        public PersistStore(ICoreResourceFactory core, CoreConfiguration configuration, XmlDocument doc)
        {
            Dus.Assert(doc != null, "xml configuration document cannot be null");
            mCore = core;
            mCallbacks = configuration.callbacks;
            mResourceAdaptor = configuration.resourceAdaptor;
            mAttributeAdaptor = configuration.attributesAdaptor;
            mTypeAdaptors = configuration.typeAdaptors;
            mDoc = doc;
            // Runs last because loading adapts nodes with this store and resolves element names
            // through the adaptors assigned above.
            Initialize();
            // A document without any RES_ element leaves mRoot unset and fails this check.
            Dus.Assert(mRoot != null, "root cannot be null");
        }

        /// <summary>
        /// The chained constructor has already loaded the document, so anything reading
        /// ActiveObject during loading got the default instance, not this one.
        /// </summary>
        public PersistStore(ICoreResourceFactory core, CoreConfiguration configuration, XmlDocument doc,
            IActiveObject activeObject)
            : this(core, configuration, doc)
        {
            mActiveObject = activeObject;
        }

        /// <summary>
        /// Returns the object for the inspected objectId
        /// </summary>
        /// <param name="objectId">the objectId to insepct</param>
        /// <returns>IResourceNode</returns>
        public IPersistDomNode this[int objectId]
        {
            get
            {
                // The root is not in mNodeStore, so its id is matched first; any other
                // unregistered id fails the assertion.
                if (objectId == Root.ObjectId)
                {
                    return mRoot;
                }

                Dus.Assert(mNodeStore.ContainsKey(objectId), "Object id unknown: ");
                return mNodeStore[objectId];
            }
        }

        public IPersistDomNode this[string fullyQualifiedPath]
        {
            get
            {
                Dus.Assert(mResourceAttributeNodeStore[fullyQualifiedPath] != null,
                    "unable to find node: " + fullyQualifiedPath);
                // Several nodes can share a path, so only the first node of that path's list is
                // returned.
                return mResourceAttributeNodeStore[fullyQualifiedPath].GetFirstNode();
            }
        }

        public ITypeAdaptor getTypeAdaptor(int attribute)
        {
            return mTypeAdaptors[attribute];
        }

        public XmlDocument XmlDoc
        {
            get { return mDoc; }
        }

        public IPersistDomNode Root
        {
            get { return mRoot; }
        }

        public IEnumAdaptor ResourceAdaptor
        {
            get { return mResourceAdaptor; }
        }

        public IEnumAdaptor AttributeAdaptor
        {
            get { return mAttributeAdaptor; }
        }

        public IActiveObject ActiveObject
        {
            get { return mActiveObject; }
        }

        public IPersistCoreCallbacks Callbacks
        {
            get { return mCallbacks; }
        }

        public int ObjectCount
        {
            // Adds one for the root; after loading a root with three descendant elements the count
            // is 4.
            get { return mNodeStore.Count + 1; }
        }

        public bool IsNormalized { get; private set; }

        /// <summary>
        /// A one-way flag: nothing in this class clears IsNormalized once it is set.
        /// </summary>
        public void AttributeValueIsNormalized()
        {
            if (!IsNormalized)
            {
                IsNormalized = true;
            }
        }

        /// <param name="id">the id of the storage type</param>
        public bool IsResourceId(int id)
        {
            // Only ids known to the resource adaptor count; attribute ids are judged by the
            // attribute adaptor instead.
            return mResourceAdaptor.IsValidIdentifier(id);
        }

        public bool Exists(int objectId)
        {
            // Mirrors the indexer: the root counts as existing even though it is not in the id
            // index.
            if (objectId == Root.ObjectId)
            {
                return true;
            }

            return mNodeStore.ContainsKey(objectId);
        }

        /// <summary>
        /// Add node to list of resources to be created/updated
        /// 
        /// </summary>
        public void RegisterNewNode(IPersistDomNode node)
        {
            // The path keys the second index, so it must be set before registration; a duplicate
            // object id fails before either index is touched.
            Dus.Assert(!string.IsNullOrEmpty(node.Path), "node contains empty or invalid path");
            Dus.Assert(!mNodeStore.ContainsKey(node.ObjectId), "key already exist in store" + node.Name);
            mNodeStore.Add(node.ObjectId, node);

            // if path exists, add node to existing list, else create list with node and add to storage
            if (mResourceAttributeNodeStore.ContainsKey(node.Path))
            {
                mResourceAttributeNodeStore[node.Path].Add(node);
            }
            else
            {
                mResourceAttributeNodeStore.Add(node.Path, new PersistChildReferences(node));
            }
        }

        public void UnregisterNode(IPersistDomNode node)
        {
            // Removal tolerates a node missing from either index and only traces it, so
            // unregistering twice does not fail here.
            if (!mNodeStore.Remove(node.ObjectId))
            {
                Dus.Trace2("Unable to remove object from storage:" + node);
            }

            if (!mResourceAttributeNodeStore.ContainsKey(node.Path))
            {
                Dus.Trace2("Unable to locate object in path storage");
            }
            else if (mResourceAttributeNodeStore[node.Path].Remove(node) == 0)
            {
                // When the path list reports 0 after removing the node, the whole path entry is
                // deleted.
                Dus.Assert(mResourceAttributeNodeStore.Remove(node.Path),
                    "Unable to remove storage list for node:" + node);
            }
        }

        /// <summary>
        /// Create new resource if supported by resource factory and if the id configuration matches.
        /// </summary>
        /// <param name="id">the resource id</param>
        public IPersistDomNode CreateResource(int id, ResourceProperties properties, out bool success)
        {
            // Starts from the invalid placeholder with success false, so an unknown id returns
            // that placeholder; only known resource ids reach the factory, whose result decides
            // success. The template is not registered in either index here.
            success = false;
            IPersistDomNode template = InvalidPersistDomNode.InvalidInstance;
            if (mResourceAdaptor.IsValidIdentifier(id))
            {
                success = mCore.ResourceFactory.GenerateTemplate(id, properties, out template);
            }
            else
            {
                Dus.Trace2("CreateResource() called with  unknown resource id: " + id);
            }

            return template;
        }

        public void MoveToEnd(IPersistDomNode persistDomNode)
        {
            // The node's path must be registered; this reorders the node only within that path's
            // list.
            mResourceAttributeNodeStore[persistDomNode.Path].MoveToEnd(persistDomNode);
        }

        public void Clean()
        {
            Dus.Trace2("--> Cleaning persist store...");
            // Iterates a copy because UnregisterNode removes entries from mNodeStore during the
            // loop; the root was never registered, so it is dropped by resetting mRoot below.
            foreach (IPersistDomNode node in new List<IPersistDomNode>(mNodeStore.Values))
            {
                UnregisterNode(node);
            }

            // Both indexes end empty only if every path entry was deleted as its last node was
            // unregistered.
            Dus.Assert(mNodeStore.Count == 0, "object store is not empty");
            Dus.Assert(mResourceAttributeNodeStore.Count == 0, "object store is not empty");

            mRoot = InvalidPersistDomNode.InvalidInstance;
            Dus.Trace2("<-- Persist store cleaned!");
        }


        public void PrintNodes()
        {
            foreach (KeyValuePair<int, IPersistDomNode> kvp in mNodeStore)
            {
            }
        }

        /// <summary>
        /// An unregistered path yields an empty list with matched false; otherwise the path's list
        /// filters its nodes by value and sets matched.
        /// </summary>
        private IList<IPersistDomNode> GetAllAttributesThatMatch(string idPath, string attrValue, out bool matched)
        {
            IList<IPersistDomNode> children = new List<IPersistDomNode>();
            matched = false;
            if (mResourceAttributeNodeStore.ContainsKey(idPath))
            {
                children = mResourceAttributeNodeStore[idPath].GetAttributeNodesThatMatches(attrValue, out matched);
            }

            return children;
        }

        /// <summary>
        /// Variant without a value filter: returns every node under the path, or an empty list with
        /// matched false for an unknown path.
        /// </summary>
        private IEnumerable<IPersistDomNode> GetAllAttributesThatMatch(string idPath, out bool matched)
        {
            IEnumerable<IPersistDomNode> children = new List<IPersistDomNode>();
            matched = false;
            if (mResourceAttributeNodeStore.ContainsKey(idPath))
            {
                children = mResourceAttributeNodeStore[idPath].GetNodes(out matched);
            }

            return children;
        }

        internal bool IsComplexPath(string idPath)
        {
            return idPath.Contains("/") || idPath.Contains("[");
        }

        public ComplexQueryElement ParseComplexQuery(string query, string parentPath = "")
        {
            var completeQuery = new ComplexQueryElement(parentPath);
            Dus.Assert(!string.IsNullOrEmpty(query), "invalid query detected: " + query);

            // Parsing starts after the prefix only when the query starts with it.
            var previousIndex = query.StartsWith(REM_PREFIX) ? REM_PREFIX.Length : 0;

            var queryCompleted = false;

            while (!queryCompleted)
            {
                // Each pass consumes one "name[@attr=value]" segment starting at previousIndex.
                var indexStartAttr = query.IndexOf('[', previousIndex);
                if (indexStartAttr < 0)
                {
                    // not found attribute
                    if (previousIndex < query.Length)
                    {
                        // Skipped when the query ends right after a ']', so no empty trailing step
                        // is added.
                        completeQuery.AddQueryElement(query.Substring(previousIndex));
                    }

                    // This is the only exit that sets FinishedNormal; every error exit breaks with
                    // it still false.
                    completeQuery.FinishedNormal = queryCompleted = true;
                    break;
                }

                //verify that the start attribute has the right format @..[@...]
                if (indexStartAttr > 0 && !char.IsLetterOrDigit(query[indexStartAttr - 1]))
                {
                    // Rejects a filter that does not directly follow a name, such as
                    // "RES_A/[@X=1]".
                    completeQuery.SetErrorMessage(string.Format(
                        "Invalid character detected in query :{0} at position:{1}", query, indexStartAttr));
                    break;
                }

                // A '[' as the last character is reported like any other missing '@'.
                if (indexStartAttr + 1 == query.Length || '@' != query[indexStartAttr + 1])
                {
                    completeQuery.SetErrorMessage(string.Format(
                        "Invalid character detected in query :{0} at position:{1}. Expected '@' ", query,
                        indexStartAttr + 2));
                    break;
                }

                // The search for '=' starts at the '[', and the search for ']' starts at that '=';
                // so the first '=' ends the attribute name and the first ']' after it ends the
                // value.
                var indexEqual = query.IndexOf('=', indexStartAttr);
                if (indexEqual < 0)
                {
                    completeQuery.SetErrorMessage(string.Format(
                        "Invalid character detected in query :{0} at position:{1}. Expected '=' ", query,
                        indexStartAttr + 1));
                    break;
                }

                var indexEndAttribute = query.IndexOf(']', indexEqual);
                if (indexEndAttribute < 0)
                {
                    completeQuery.SetErrorMessage(string.Format("Invalid query :{0} detected. Expected ']'", query));
                    break;
                }

                //complete attribute has been found - extract and add
                var id_resource = query.Substring(previousIndex, indexStartAttr - previousIndex);
                // Skips the two characters "[@" that come before the attribute name.
                var attribute = query.Substring(indexStartAttr + 2, indexEqual - (indexStartAttr + 2));
                var attrvalue = query.Substring(indexEqual + 1, indexEndAttribute - (indexEqual + 1));
                completeQuery.AddQueryElement(id_resource, attribute, attrvalue);
                // Resumes after the ']', so the next step's text keeps its leading separator, e.g.
                // "/ATTR_N".
                previousIndex = indexEndAttribute + 1;
            }

            return completeQuery;
        }

        /// <summary>
        /// Returns the node resource that match the provide complex query string.
        /// </summary>
        /// <param name="query">the search query</param>
        /// <param name="success">true,node found else false</param>
        /// <param name="relativeParent">specify a <b>resource node</b> as parent to be used in query evaluation</param>
        /// <returns>run-time resource resource XML node</returns>
        /// <remarks>
        /// The function take an optional <paramref name="relativeParent"/> node argument. By default the {Root}
        /// node is taken to be the parent of this query()</remarks>
        public IPersistDomNode GetNodeByComplexQuery(string query, out bool success, IPersistDomNode relativeParent = null)
        {
            success = true;
            // A null relative parent, or the root itself, makes the query absolute and evaluated
            // from the root's path.
            var queryAbsolute = relativeParent == null || relativeParent.Equals(mRoot);
            var parentRes = queryAbsolute ? mRoot : relativeParent;
            var @path = new StringBuilder(parentRes.Path, 200);

            if (!queryAbsolute && !query.StartsWith("/"))
            {
                // A relative query that brings no leading '/' gets one between the parent path and
                // its first step.
                @path.Append('/');
            }

            if (queryAbsolute && query.StartsWith("/"))
            {
                // An absolute query's leading '/' is dropped before the query is appended to the
                // root path.
                query = query.Substring(1);
            }

            Dus.Trace3("GetNodeByComplexQuery() startpath:" + path);
            var queryCollection = this.ParseComplexQuery(query, path.ToString());
            // Parse errors fail here with the parser's message, since every error exit leaves
            // FinishedNormal false.
            Dus.Assert(queryCollection.FinishedNormal, queryCollection.ErrorMessage);

            IEnumerable<IPersistDomNode> chList = null;
            // Steps are applied in order, each narrowing parentRes. A filtered step looks up the
            // attribute nodes at its path plus "/" plus the attribute name whose value matches. A
            // plain step takes all nodes registered at its path.
            foreach (var complexQueryElement in queryCollection.GetQueryElements())
            {
                if (complexQueryElement.HasAttribute)
                {
                    chList = GetAllAttributesThatMatch(
                        complexQueryElement.AbsolutePath + "/" + complexQueryElement.Attribute,
                        complexQueryElement.AttributeValue, out success);
                }
                else
                {
                    chList = GetAllAttributesThatMatch(complexQueryElement.AbsolutePath, out success);
                }

                // An unregistered path, or a filter value that no node matches, ends the query
                // with the invalid placeholder.
                if (!success)
                {
                    Dus.Trace2("no children found for the query: " + query);
                    return InvalidPersistDomNode.InvalidInstance;
                }

                //check if node match query
                if (parentRes != mRoot)
                {
                    // Below the root, success is reset and only the first candidate contained by
                    // parentRes is accepted; if none is, success stays false for this step.
                    success = false;
                    foreach (var node in chList)
                    {
                        if (node.IsContainedBy(parentRes.ObjectId))
                        {
                            // With a filter the candidate is an attribute node, so its parent
                            // resource becomes the next search parent; otherwise the matched node
                            // itself does.
                            parentRes = complexQueryElement.HasAttribute ? node.Parent : node;
                            success = true;
                            Console.WriteLine("selected ==>: node:" + parentRes.ObjectId + " with parent:" +
                                               parentRes.Parent.ObjectId);
                            break;
                        }
                    }
                }
                else
                {
                    //select always the first item found in query if parentRes == mRoot
                    parentRes = complexQueryElement.HasAttribute ? chList.First().Parent : chList.First();
                }
            }

            // Yields the resource reached by the last step; for a query ending in a filter this is
            // the filtered resource, not its attribute.
            return success ? parentRes : InvalidPersistDomNode.InvalidInstance;
        }

        private void Initialize()
        {
            // The stack holds the chain of enclosing resources; it starts empty, so the first RES_
            // element met becomes the root.
            var resourceStack = new Stack<IPersistDomNode>();
            ExtractKeysAndPath(mDoc, ref resourceStack);
        }

        private void AddChildToStore(IPersistDomNode parent, IPersistDomNode child)
        {
            // The child's element already lies under the parent's element, so only the in-memory
            // link is made before the child is indexed.
            parent.AddChildWithOutXmlUpdate(child);
            RegisterNewNode(child);
        }

        /// <summary>
        /// Depth-first walk: a RES_ element is adapted and pushed as the current parent, an ATTR_
        /// element is attached to the resource on top of the stack, and all child nodes are visited
        /// before the resource is popped.
        /// </summary>
        private void ExtractKeysAndPath(XmlNode node, ref Stack<IPersistDomNode> resourceStack)
        {
            int attribute;
            if (node.Name.StartsWith(RES_PREFIX))
            {
                // Each RES_ name must be known to the resource adaptor; otherwise the assertion
                // names the missing definition.
                Dus.Assert(mResourceAdaptor.TryGetValue(node.Name, out attribute),
                    string.Format("Resource <{0}> no definition available. Check persist_definitions.xml", node.Name));
                // A non-empty stack means an enclosing resource exists; with an empty stack this
                // element becomes the root, which is not registered in the indexes.
                if (resourceStack.Count != 0)
                {
                    IPersistDomNode parentRes = resourceStack.Peek();
                    var child = PersistDomNode.AdaptResource(this, attribute, node as XmlElement);
                    AddChildToStore(parentRes, child);
                    resourceStack.Push(child);
                }
                else
                {
                    mRoot = PersistDomNode.AdaptRoot(this, attribute, node as XmlElement);
                    resourceStack.Push(mRoot);
                }
            }
            else if (node.Name.StartsWith(ATTR_PREFIX))
            {
                Dus.Assert(mAttributeAdaptor.TryGetValue(node.Name, out attribute),
                    string.Format(
                        "Attribute <{0}> is unknown,no definition available. Check persist_definitions.xml", node.Name));
                // An ATTR_ element must lie inside some resource, because Peek on an empty stack
                // throws InvalidOperationException.
                var parentRes = resourceStack.Peek();
                var attr = PersistDomNode.AdaptAttribute(this, attribute, node as XmlElement);
                AddChildToStore(parentRes, attr);
            }

            // Children of every node kind are visited, including the document node itself, so
            // resources nested at any depth are found.
            foreach (XmlNode child in node.ChildNodes)
            {
                ExtractKeysAndPath(child, ref resourceStack);
            }

            // Pops only for names the resource adaptor recognises, balancing the push made for
            // RES_ elements so later siblings attach to the right parent.
            if (mResourceAdaptor.TryGetValue(node.Name, out attribute))
            {
                resourceStack.Pop();
            }
        }

        /// <summary>
        /// Collects the parsed steps of one query together with the parse outcome and error
        /// message.
        /// </summary>
        public class ComplexQueryElement
        {
            private readonly List<PersistComplexQueryContainer> mPersistQueryContainer =
                new List<PersistComplexQueryContainer>();

            /// <summary>
            /// Starts as the parent path and grows by each step's resource text, so each stored
            /// step carries the full path up to that point.
            /// </summary>
            private string mRunningPath;

            public ComplexQueryElement(string resourceParentPath)
            {
                // Begins unfinished with a generic message; the parser replaces the message on
                // each error and sets FinishedNormal only on success.
                this.FinishedNormal = false;
                this.mRunningPath = resourceParentPath;
                ErrorMessage = "Complex query parsing failed with unknown reason.";
            }

            public bool FinishedNormal { get; set; }

            public IList<PersistComplexQueryContainer> QueryContainer
            {
                get { return mPersistQueryContainer; }
            }

            public string ErrorMessage { get; private set; }

            /// <summary>
            /// One step held as a tuple of absolute path, attribute name and attribute value; an
            /// empty attribute name marks a step without a filter.
            /// </summary>
            public class PersistComplexQueryContainer : Tuple<string, string, string>
            {
                private readonly bool mHasAttribute;

                private PersistComplexQueryContainer(string resources, string attribute, string attrValue)
                    : base(resources, attribute, attrValue)
                {
                    mHasAttribute = !String.IsNullOrEmpty(attribute);
                }

                public bool HasAttribute
                {
                    get { return mHasAttribute; }
                }

                public string AbsolutePath
                {
                    get { return Item1; }
                }

                public string Attribute
                {
                    get { return Item2; }
                }

                public string AttributeValue
                {
                    get { return Item3; }
                }

                /// <summary>
                /// Builds a plain path step with an empty attribute and value, so HasAttribute is
                /// false.
                /// </summary>
                public static PersistComplexQueryContainer CreateQueryContainer(string resource)
                {
                    return CreateQueryContainer(resource, string.Empty, string.Empty);
                }

                public static PersistComplexQueryContainer CreateQueryContainer(string resource, string attribute,
                    string attrValue)
                {
                    return new PersistComplexQueryContainer(resource, attribute, attrValue);
                }
            }

            /// <summary>
            /// Also traces the message, so each parse error is logged where it is found.
            /// </summary>
            internal void SetErrorMessage(string message)
            {
                this.ErrorMessage = message;
                Dus.Trace2(message);
            }

            internal void AddQueryElement(string subResources, string attribute, string attrValue)
            {
                // Appends rather than replaces: a running path "RES_A" plus "/RES_B" gives
                // "RES_A/RES_B" for this step and every later one.
                mRunningPath += subResources;
                this.mPersistQueryContainer.Add(PersistComplexQueryContainer.CreateQueryContainer(mRunningPath,attribute,attrValue));
            }

            internal void AddQueryElement(string subResource)
            {
                this.AddQueryElement(subResource, string.Empty, string.Empty);
            }

            /// <summary>
            /// Returns the same list that QueryContainer exposes, not a copy.
            /// </summary>
            internal IList<PersistComplexQueryContainer> GetQueryElements()
            {
                return this.mPersistQueryContainer;
            }
        }
    }
}
