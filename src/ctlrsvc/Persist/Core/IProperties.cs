/*
 * Holds a node's access, backup, dynamic-list, temporary and notification settings. Read-only and
 * secret status can only be read here, and the settings are exchanged with attribute and resource
 * property records.
 */
namespace Ixvera.ctlrsvc.Persist.Core
{
    using IFace.Persisti;

    public interface IProperties
    {
        AccessType HasAccessType { get; set; }
        BackupType HasBackupType { get; set; }
        bool IsDynamicList { get; set; }
        bool IsTemporary { get; set; }
        bool RaiseNotification { get; set; }
        bool IsReadOnly { get; }
        bool IsSecret { get; }
        AttributeProperties GetAttributeProperties();
        void SetAttributeProperties(AttributeProperties attributeProperties);
        void SetResourceProperties(ResourceProperties props);
    }
}
