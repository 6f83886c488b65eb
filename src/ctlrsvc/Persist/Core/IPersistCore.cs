/*
 * Declares the persistence core's public surface. Callers look nodes up by object id or complex
 * query, create resources through the resource factory and read the object count. They can also
 * save the store or write backup files through an active object or an operation monitor.
 * PersistStore offers several of these members with the same signatures.
 */
namespace Ixvera.ctlrsvc.Persist.Core
{
    using IFace.AO;
    using IFace.Persisti;

    public interface IPersistCore
    {
        IPersistResourceFactory getResourceFactory();
        bool Exists(int objectId);

        IPersistDomNode this[int objectId]
        {
            get;
        }

        IPersistDomNode getRoot();
        IPersistDomNode GetNodeByComplexQuery(string query, out bool success,IPersistDomNode relativeParent = null);
        IPersistDomNode CreateResource(int id, ResourceProperties properties, out bool success);
        int ObjectCount { get; }
        void SaveToDisk(IActiveObject activeObject);
        void CreateBackupFileIntern(string fileName);
        void CreateBackupFile(string fileName, IServerOperationMonitor resultMonitor);
        void SaveOnTerminate(IActiveObject activeObject);
    }
}
