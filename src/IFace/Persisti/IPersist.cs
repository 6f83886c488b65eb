/*
 * Defines the contract that connects the hosting service, the persist server and its clients.
 * IPersist carries the server lifecycle plus client registration. Each registered client gets an
 * IServerSession for reaching the root, looking resources up by path or unique identifier,
 * creating detached resources, reading and writing attributes by path, and making backups.
 * IResource is one handle on one resource, used for navigation, typed attribute access, structure
 * changes and change subscriptions. Attribute values travel as strings: the plain calls give the
 * client form (e.g. "1"), and the Unconverted calls give the stored form (e.g. "REM_TRUE").
 */
using System;
using System.Collections.Generic;
using Ixvera.ctlrsvc.Persist;

namespace Ixvera.IFace.Persisti
{
    /// <summary>
    /// What the hosting service calls on the persist server.
    /// </summary>
    public interface IPersist : IDisposable
    {
        /// <summary>
        /// Raised when the stop phase has completed. Callers wait for it after Stop and before
        /// releasing handles and calling InfraStop.
        /// </summary>
        event ServerStoppedFaseCompletedEvent ServerStoppedFaseCompletedHandler;
        /// <summary>
        /// Callers drive the lifecycle in this order: Init, Register, Prepare and Start, then later
        /// Stop, InfraStop and Terminate.
        /// </summary>
        void Init();
        void Register();
        void Prepare();
        void RecoverInternal();
        void Start();
        void Stop();
        void InfraStop();
        void Disconnect();
        void Terminate();
        /// <summary>
        /// Returns a new session for the named client. Terminate refuses while any session is still
        /// registered.
        /// </summary>
        IServerSession RegisterClient(string clientName);
        void UnregisterClient(IServerSession clientSession);
    }

    /// <summary>
    /// A client's session on the persist server.
    /// </summary>
    public interface IServerSession
    {
        void UnregisterClient();
        IResource GetRoot();
        /// <summary>
        /// Paths are element names joined by '/', e.g. "RES_JOB_LIST/RES_JOB". success is false
        /// when nothing matches.
        /// </summary>
        IResource GetResourceByPath(string resourcePath, out bool success);
        /// <summary>
        /// Creates a resource from the template for id, filled with the template's default
        /// attributes and not attached to the tree. An id without a template (e.g. 9999) gives
        /// success false.
        /// </summary>
        IResource CreateResource(int id, ResourceProperties properties, out bool success);
        IResource GetResourceByUniqueIdentifier(int id, out bool success);
        string GetStringAttributeByPath(string idPath, out bool success);
        bool SetStringAttributeByPath(string idPath, string attrValue);
        string GetStringAttributeByPathUnconverted(string idPath, out bool success);
        bool SetStringAttributeByPathUnconverted(string idPath, string attrValue);
        /// <summary>
        /// Completion is reported to resultMonitor rather than returned.
        /// </summary>
        void CreateBackupFile(string filename, IServerOperationMonitor resultMonitor);
    }

    /// <summary>
    /// A client's handle on one resource; each handle must be disposed once.
    /// </summary>
    public interface IResource : IDisposable
    {
        bool AddChildResource(IResource newResource);
        bool CreateAttribute(AttributeItem attrItem);
        bool DeleteAttribute(int attrId);
        /// <summary>
        /// When several children share the id, this returns the first of them.
        /// </summary>
        IResource GetChildResource(int id);
        /// <summary>
        /// value is compared in client form, so "1" finds a child whose boolean attribute is stored
        /// as "REM_TRUE".
        /// </summary>
        IResource GetChildResourceByAttributeValue(int id, string value, out bool success);
        /// <summary>
        /// value is compared in stored form, e.g. "REM_TRUE".
        /// </summary>
        IResource GetChildResourceByUnconvertedAttributeValue(int id, string value, out bool success);
        IResource GetChildResourceByPath(string path, out bool success);
        IResource GetFirstChildResource(out bool success);
        /// <summary>
        /// success is false once current is the last child.
        /// </summary>
        IResource GetNextChildResource(IResource current, out bool success);
        /// <summary>
        /// success is false on the root.
        /// </summary>
        IResource GetParentResource(out bool success);
        /// <summary>
        /// Returns false when any of the ids is missing on the resource.
        /// </summary>
        bool GetMultipleAttribute(List<int> ids, out List<AttributeItem> attrValues);
        bool GetMultipleAttributeByPath(List<string> paths, out List<AttributeItem> attrValues);
        int GetNofChildResources();
        int GetResourceId();
        string GetResourcePath();
        string GetStringAttribute(int id);
        /// <summary>
        /// Secret attributes can only be read and written through the Secret calls; the plain calls
        /// throw DusFatalError on them.
        /// </summary>
        string GetStringAttributeSecret(int id);
        int GetIntAttribute(int id);
        bool GetBooleanAttribute(int id);
        string GetStringAttributeByPath(string idPath, out bool success);
        bool HasAttribute(int id);
        bool HasChildResource(int id);
        bool HasParentResource();
        /// <summary>
        /// Creates from the template and attaches in one call.
        /// </summary>
        IResource CreateChildResource(int id, ResourceProperties properties, out bool success);
        void RemoveAllChildResources();
        /// <summary>
        /// The removed resource stays reachable by unique identifier until its last handle is
        /// disposed.
        /// </summary>
        bool RemoveChildResource(IResource resourceToDelete);
        bool RemoveChildResourceByAttributeValue(int id, string value);
        bool ReplaceChildResource(IResource orgResource, IResource newResource);
        /// <summary>
        /// Returns false when any item names an attribute that the resource lacks.
        /// </summary>
        bool SetMultipleAttribute(List<AttributeItem> items);
        bool SetMultipleAttributeByPath(List<AttributeItemByPath> items);
        bool SetStringAttribute(int id, string value);
        bool SetStringAttributeSecret(int id, string value);
        bool SetIntAttribute(int id, int value);
        bool SetBooleanAttribute(int id, bool value);
        bool DeprecatedSetIntAttribute(int id, int value);
        void SubscribeAttributeChanged(INotifyAttribute notifyHandler);
        void UnsubscribeAttributeChanged(INotifyAttribute notifyHandler);
        void SubscribeResourceAdded(INotifyResource notifyHandler);
        void UnsubscribeResourceAdded(INotifyResource notifyHandler);
        void SubscribeResourceRemoved(INotifyResource notifyHandler);
        void UnsubscribeResourceRemoved(INotifyResource notifyHandler);
        void SubscribeResourceReplaced(INotifyResource notifyHandler);
        void UnsubscribeResourceReplaced(INotifyResource notifyHandler);
        void SubscribeResourceUpdated(INotifyResource notifyHandler);
        void UnsubscribeResourceUpdated(INotifyResource notifyHandler);
        /// <summary>
        /// Sends ResourceUpdated to this resource's subscribers, naming the resource itself as both
        /// source and subject.
        /// </summary>
        void TriggerResourceUpdatedNotification();
        /// <summary>
        /// Distinct handles on the same resource return the same number.
        /// </summary>
        int GetUniqueIdentifier();
        void DeprecatedForceAttributeChangedForEngineInformationOnly(int attrId);
        /// <summary>
        /// convert selects client or stored form. The call throws DusFatalError when the resource
        /// holds a secret attribute.
        /// </summary>
        List<AttributeItem> GetAllAttributes(bool convert);
        List<IResource> GetAllChildResources();
        string GetStringAttributeUnconverted(int id, out bool success);
        bool SetStringAttributeUnconverted(int id, string value);
    }

    /// <summary>
    /// Holds the registered server, so that a client in the same process reaches it.
    /// </summary>
    public static class PersistConnector
    {
        /// <summary>
        /// After Start this holds the started server, and after Terminate it is null again.
        /// </summary>
        public static IPersist Server { get; private set; }

        public static void RegisterServer(IPersist server)
        {
            Server = server;
        }

        public static void UnregisterServer()
        {
            Server = null;
        }
    }
}
