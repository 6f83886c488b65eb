/*
 * Keeps persistent configuration objects in an XML file and gives callers access to them as
 * IPersistDomNode resources. CoreFactory.Create builds a PersistCore. Its constructor opens the
 * XML through PersistDomDocument and builds a PersistStore on that document, which holds every
 * resource. It then makes a PersistResourceFactory bound to that store. Lookups, queries and
 * resource creation are passed to the store, while saving and backups are passed to the document.
 * InvalidPersistDomNode is a shared marker node that throws InvalidUsageException from almost
 * every member, so a caller that holds it cannot mistake it for a usable node.
 */
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Threading;
using System.Xml;
using System.Xml.Schema;

using Ixvera.Proglibs.Dus;
using Ixvera.IFace.AO;
using Ixvera.IFace.Persisti;


namespace Ixvera.ctlrsvc.Persist.Core
{
    public class CoreFactory
    {
        /// <summary>
        /// Returns the IPersistCore as a fresh PersistCore, so each call loads the XML file again
        /// and builds its own store.
        /// </summary>
        public static IPersistCore Create(CoreConfiguration configuration, IActiveObject activeObject, string persistentXmlPath, string tempDirectory)
        {
            return new PersistCore(configuration, activeObject, persistentXmlPath, tempDirectory);
        }
    }

    /// <summary>
    /// Thrown by every InvalidPersistDomNode member that has no harmless result, so wrong use of
    /// the marker fails loudly.
    /// </summary>
    public class InvalidUsageException : Utility.PersistException 
    {
        /// <summary>
        /// The Path getter of the marker also returns this text, so message and path read the same.
        /// </summary>
        public const string InvalidUsageMessage = "INVALID NODE USAGE";
        public InvalidUsageException() : base(InvalidUsageMessage) { }
    }
    //This class is used for the InvalidInstance to avoid the InvalidInstance to be interpreted as valid null class.
    public class InvalidPersistDomNode : IPersistDomNode
    {
        /// <summary>
        /// The single marker object; compare against this reference to tell "no valid node" apart
        /// from a real node.
        /// </summary>
        public static readonly IPersistDomNode InvalidInstance = new InvalidPersistDomNode();

        #region "public" methods interface "for core outer usage only.
        //Skip handling clean up of this node, its just a marker..
        public void Dispose(IPersistDomNode node)
        {}

        /// <summary>
        /// Reading or writing the value of the marker throws.
        /// </summary>
        public string IntrinsicValue { get { throw new InvalidUsageException();} set { throw new InvalidUsageException();} }

        public bool IsContainedBy(int parentObjectId)
        { throw new InvalidUsageException(); }

        public bool IsParentAlive()
        { throw new InvalidUsageException(); }

        public bool IsResource
        {
            get { throw new InvalidUsageException(); }
        }

        public string Name
        {
            get { throw new InvalidUsageException(); }
        }

        public XmlElement Node
        {
            get { throw new InvalidUsageException(); }
        }

        public bool MarkedForRemoval
        {
            get { throw new InvalidUsageException(); }
            set { throw new InvalidUsageException(); }
        }

        public int ObjectId
        {
            get { throw new InvalidUsageException(); }
        }

        public IPersistDomNode Parent
        {
            get { throw new InvalidUsageException(); }
            set { throw new InvalidUsageException(); }
        }

        public string Path
        {
            // This is the one getter that does not throw: it returns "INVALID NODE USAGE", so Path
            // is always readable even on the marker.
            get { return InvalidUsageException.InvalidUsageMessage; }
            set { throw new InvalidUsageException(); }
        }

        public IProperties Properties
        {
            get { throw new InvalidUsageException(); }
        }

        public int TypeId
        {
            get { throw new InvalidUsageException(); }
        }
        #endregion
        #region "public" methods (Excluding outer usage but only by core) 
        /// <summary>
        /// Every tree, attribute and lookup operation below throws InvalidUsageException, including
        /// the out-parameter variants, which never return a success flag.
        /// </summary>
        public bool AddChild(IPersistDomNode newResource)
        { throw new InvalidUsageException(); }

        public void AddChildWithOutXmlUpdate(IPersistDomNode child)
        { throw new InvalidUsageException(); }

        public void CheckNodeValidity(string method)
        { throw new InvalidUsageException(); }

        public bool CreateAttribute(AttributeItem attrItem)
        { throw new InvalidUsageException(); }

        public IPersistDomNode CreateChildResource(int id, ResourceProperties properties, out bool success)
        { throw new InvalidUsageException(); }

        public bool DeleteAttribute(int attrId)
        { throw new InvalidUsageException(); }

        public bool DeprecatedForceAttributeChanged(int attrId)
        { throw new InvalidUsageException(); }

        public List<AttributeItem> GetAllAttributes(bool convert)
        { throw new InvalidUsageException(); }

        public IList<IPersistDomNode> GetAllChildResources()
        { throw new InvalidUsageException(); }
        public bool SetAttributeValueOnly(AttributeItem item)
        { throw new InvalidUsageException(); }
        public bool SetAttributeValueOnly(AttributeItemByPath item)
        { throw new InvalidUsageException(); }

        public IPersistDomNode GetAttribute(int id, out bool success)
        { throw new InvalidUsageException(); }

        public string GetAttributeValue(bool convert, bool secret = false)
        { throw new InvalidUsageException(); }


        public IPersistDomNode GetChildResource(int id, out bool success)
        { throw new InvalidUsageException(); }

        public IPersistDomNode GetChildResourceByAttributeValue(int id, string value, out bool success, bool convertValue = true)
        { throw new InvalidUsageException(); }

        public IPersistDomNode GetChildResourceByPath(string resourceIdPath, out bool success)
        { throw new InvalidUsageException(); }

        public IPersistDomNode GetFirstChildResource(out bool success)
        { throw new InvalidUsageException(); }

        public bool GetMultipleAttribute(List<int> ids, out List<AttributeItem> attrValues)
        { throw new InvalidUsageException(); }

        public bool GetMultipleAttributeByPath(List<string> paths, out List<AttributeItem> attrValues)
        { throw new InvalidUsageException(); }

        public IPersistDomNode GetNextChildResource(IPersistDomNode current, out bool success)
        { throw new InvalidUsageException(); }

        public int GetNofChildResources(bool countResources = true)
        { throw new InvalidUsageException(); }

        public IPersistDomNode GetParentResource(out bool success)
        { throw new InvalidUsageException(); }

        public int GetResourceId()
        { throw new InvalidUsageException(); }

        public string GetResourcePath()
        { throw new InvalidUsageException(); }

        public bool GetStringAttribute(int id, out string attrValue, bool secret = false)
        { throw new InvalidUsageException(); }

        public bool GetStringAttributeByPath(string idPath, out string attrValue)
        { throw new InvalidUsageException(); }

        public string GetStringAttributeUnconverted(int id, out bool success)
        { throw new InvalidUsageException(); }

        public bool HasAttribute(int id)
        { throw new InvalidUsageException(); }

        public bool HasChildResource(int id)
        { throw new InvalidUsageException(); }

        public bool HasNotifyableAttributes()
        { throw new InvalidUsageException(); }

        public bool HasParentResource()
        { throw new InvalidUsageException(); }

        public void PrepareChild(IActiveLock al, IPersistDomNode child, bool appendToXml)
        { throw new InvalidUsageException(); }

        public void RemoveAllChildResources()
        { throw new InvalidUsageException(); }

        public bool RemoveChildResource(IPersistDomNode resourceToDelete)
        { throw new InvalidUsageException(); }

        public bool RemoveChildResourceByAttributeValue(int id, string value)
        { throw new InvalidUsageException(); }

        public bool ReplaceChildResource(IPersistDomNode orgResource, IPersistDomNode newResource)
        { throw new InvalidUsageException(); }

        public bool SetAttribute(AttributeItem item)
        { throw new InvalidUsageException(); }

        public bool SetAttributeByPath(AttributeItemByPath item)
        { throw new InvalidUsageException(); }

        public bool SetAttributeValue(string value, bool convert, bool deprecated, bool secret = false)
        { throw new InvalidUsageException(); }

        public bool SetStringAttribute(int id, string value, bool deprecated, bool convert = true, bool secret = false)
        { throw new InvalidUsageException(); }

        public void TriggerResourceUpdatedNotification()
        { throw new InvalidUsageException(); }
        #endregion

        #region "Core only" methods 
        /*Dangerous/cheat methods, only permitted for "core" to call. */
        public void OnResourceChanged(ResourceCoreNotifyType resourceNotifyType, IPersistDomNode child)
        { throw new InvalidUsageException(); }

        public void OnAttributeChanged(IPersistDomNode persistDomNode, bool deprecated)
        { throw new InvalidUsageException(); }
        #endregion

        #region Reference counting, Lock+Uncertan protected part

        /// <summary>
        /// The reference-counting members do nothing and report 0, so the marker can pass through
        /// counting and cleanup code without effect or exception.
        /// </summary>
        public int GetReferenceCount() { return 0; }
        public int Increment() { return 0; }
        public int Decrement() { return 0; }
        public void Clean() { }
        #endregion
    }

    /// <summary>
    /// Owns one PersistDomDocument and one PersistStore built on it, and also acts as the
    /// ICoreResourceFactory handed to that store.
    /// </summary>
    public sealed class PersistCore : IPersistCore, ICoreResourceFactory
    {
        #region Private members

        /// <summary>
        /// Taken from the configuration at construction and kept for the life of the core.
        /// </summary>
        readonly IPersistCoreCallbacks mCallbacks;

        #region DB Store
        /**Container for all resources.
        */
        readonly PersistStore mStore;     
        #endregion

        /**XmlDocument containing the actual persist objects.
         */
        readonly PersistDomDocument mConfigXmlDocument;
        #endregion

        /// <summary>
        /// Built after the store in the constructor and bound to it, so resources it creates attach
        /// to this core's store.
        /// </summary>
        readonly PersistResourceFactory mResourceFactory;
        public PersistResourceFactory ResourceFactory
        {
            get { return mResourceFactory; }
        }

        /**Nof elements in Store
         */
        public int ObjectCount
        {
            // Read straight from the store on each access, so the count follows creations and
            // removals.
            get { return mStore.ObjectCount; }
        }
 
        #region Public interface   
        /// <summary>
        /// The order of steps matters: the root node is checked first, then the document is loaded,
        /// then the store is built on it, then the normalization check runs, and change events are
        /// switched on last.
        /// </summary>
        public PersistCore(CoreConfiguration configuration, IActiveObject activeObject, string persistentXmlPath, string tempDirectory)
        {
            // The callbacks are copied before anything else, although the constructor itself does
            // not use them.
            mCallbacks = configuration.callbacks;

            int resourceId;
            // The configured root node must be a known resource in the resource adaptor; otherwise
            // construction stops with the configuration error message.
            Dus.Assert(configuration.resourceAdaptor.TryGetValue(configuration.rootnode, out resourceId),
                "Configuration error: Root node is not part of resources");

            // CreateNewFile and rootnode from the configuration tell the document how to open or
            // start the file at persistentXmlPath.
            mConfigXmlDocument = new PersistDomDocument(persistentXmlPath, tempDirectory, configuration.CreateNewFile, configuration.rootnode);

            // The store reads the loaded XmlDocument, so the document must exist before this line.
            mStore = new PersistStore(this, configuration, mConfigXmlDocument.Doc, activeObject);

            //If store is re-ordered, the configuration file needs to be updated in order to avoid
            //further issues.
            if (mStore.IsNormalized == true)
            {
              // The normalized content is written out before Dus.Fatal is reached, so the
              // corrected file is on disk when the fatal report is made.
              mConfigXmlDocument.SaveOnTerminate(activeObject);
              Dus.Fatal("An attribute value has been normalized which indicates a corrupted configuration file");
            }

            //Each instance need to create a resource factory to have its own reference to the store which 
            //they will bind their new( or old -this is lazy load) resources to.
            mResourceFactory = new PersistResourceFactory(mStore);
           
            //Start listening for changes on xml document.
            mConfigXmlDocument.EnableChangedEvents();
        }

        /// <summary>
        /// Gives the same factory instance as the ResourceFactory property, typed as the interface.
        /// </summary>
        public IPersistResourceFactory getResourceFactory()
        {
            return mResourceFactory;
        }

        public bool Exists(int objectId)
        {
            return mStore.Exists(objectId);
        }

        /// <summary>
        /// Looks up a node by object id in the store; what happens for an unknown id is up to
        /// PersistStore.
        /// </summary>
        public IPersistDomNode this[int objectId]
        {
            get { return mStore[objectId]; }
        }

        public IPersistDomNode getRoot()
        {
            return mStore.Root;
        }

        /// <summary>
        /// When relativeParent is null it is passed through unchanged, and the store decides what
        /// the query is relative to.
        /// </summary>
        public IPersistDomNode GetNodeByComplexQuery(string query, out bool success, IPersistDomNode relativeParent = null)
        {
            return mStore.GetNodeByComplexQuery(query, out success, relativeParent);
        }

        /// <summary>
        /// The new resource is made by the store; success reports whether the store made it.
        /// </summary>
        public IPersistDomNode CreateResource(int id, ResourceProperties properties, out bool success)
        {
            return mStore.CreateResource(id, properties, out success);
        }

        /// <summary>
        /// Writes the current XML document to its file through the given active object.
        /// </summary>
        public void SaveToDisk(IActiveObject activeObject)
        {
            mConfigXmlDocument.Save(activeObject);
        }
        /// <summary>
        /// Passes the file name straight to the document; unlike CreateBackupFile, it takes no
        /// result monitor.
        /// </summary>
        public void CreateBackupFileIntern(string fileName)
        {
            mConfigXmlDocument.CreateBackupFileIntern(fileName);
        }
        /// <summary>
        /// Passes the file name and monitor to the document, which reports the result through
        /// resultMonitor.
        /// </summary>
        public void CreateBackupFile(string fileName, IServerOperationMonitor resultMonitor)
        {
            mConfigXmlDocument.CreateBackupFile(fileName, resultMonitor);
        }
        /// <summary>
        /// The same call the constructor uses when the store was normalized.
        /// </summary>
        public void SaveOnTerminate(IActiveObject activeObject)
        {
            mConfigXmlDocument.SaveOnTerminate(activeObject);
        }
 
        #endregion
    }
}
