namespace Ixvera.IFace.Persisti
{
    /// <summary>
    /// Access of a resource or attribute; ACCESS_READ_WRITE is a second name of READ_WRITE.
    /// </summary>
    public enum AccessType
    {
        READ,
        READ_WRITE,
        NOT_DEFINED,
        ACCESS_READ_WRITE = READ_WRITE
    }

    /// <summary>
    /// Backup class of a resource or attribute; NORMAL_BACKUP is a second name of NOT_DEFINED.
    /// </summary>
    public enum BackupType
    {
        Engine,
        NotBacked,
        Service,
        UserEngine,
        UserInstance,
        NOT_DEFINED,
        NORMAL_BACKUP = NOT_DEFINED
    }

    /// <summary>
    /// Kind of resource change a client subscribes to.
    /// </summary>
    public enum ResourceNotifyType
    {
        ResourceAdded,
        ResourceRemoved,
        ResourceReplaced,
        ResourceUpdated
    }

    public class AttributeProperties
    {
        public AccessType Access { get; set; }
        public BackupType Backup { get; set; }
        public bool Notification { get; set; }
        public bool Temporary { get; set; }
        /// <summary>
        /// Unset unless the client asks for a secret or a plain attribute.
        /// </summary>
        public bool? Secret { get; set; }
        public bool HasSecret { get { return Secret.HasValue; } }
    }

    public class ResourceProperties
    {
        public AccessType Access { get; set; }
        public BackupType Backup { get; set; }
        public bool DynamicList { get; set; }
        public bool Temporary { get; set; }
    }

    /// <summary>
    /// An attribute by id, with its value in client form.
    /// </summary>
    public class AttributeItem
    {
        public int Id { get; set; }
        public int ParentId { get; set; }
        public AttributeProperties Properties { get; set; }
        public string Value { get; set; }
    }

    /// <summary>
    /// An attribute by query path, with its value in client form.
    /// </summary>
    public class AttributeItemByPath
    {
        public string Path { get; set; }
        public string Value { get; set; }
        public AttributeProperties Properties { get; set; }
    }
}
