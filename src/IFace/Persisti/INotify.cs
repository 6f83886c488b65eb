namespace Ixvera.IFace.Persisti
{
    /// <summary>
    /// Client callback for resource changes, called on the subscribing session's scheduler.
    /// </summary>
    public interface INotifyResource
    {
        /// <param name="resourceId">object id of the resource subscribed to</param>
        /// <param name="changedResourceId">object id of the resource added, removed, replacing or updated</param>
        void ResourceChanged(ResourceNotifyType notifyType, int resourceId, int changedResourceId);
    }

    /// <summary>
    /// Client callback for attribute changes, called on the subscribing session's scheduler.
    /// </summary>
    public interface INotifyAttribute
    {
        /// <param name="resourceId">object id of the resource subscribed to</param>
        /// <param name="attributeId">id of the changed attribute</param>
        /// <param name="isIntegerKind">tells whether intValue carries the value</param>
        void AttributeChanged(int resourceId, int attributeId, string value, int intValue, bool isIntegerKind, bool deprecated);
    }

    /// <summary>
    /// Told the result of a backup request.
    /// </summary>
    public interface IServerOperationMonitor
    {
        void BackupCreated(bool success);
    }
}
