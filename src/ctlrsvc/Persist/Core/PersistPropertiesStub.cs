/*
 * Stands in for PersistProperties without any XML node behind it: the properties are plain stored
 * values, and both setter methods discard their input.
 */
using Ixvera.IFace.Persisti;
using Ixvera.Proglibs.Dus;

namespace Ixvera.ctlrsvc.Persist.Core
{
	internal class PersistPropertiesStub : IProperties
	{
		public AccessType HasAccessType { get; set; }

		public BackupType HasBackupType { get; set; }

		public bool IsDynamicList { get; set; }

		public bool IsTemporary { get; set; }

		public bool RaiseNotification { get; set; }

		public bool IsReadOnly { get; set; }

		/// <summary>
		/// Has no setter or initializer, so it stays false.
		/// </summary>
		public bool IsSecret { get; }

		public AttributeProperties GetAttributeProperties()
		{
			return PersistProperties.CreateDefaultAttributeProperties();
		}

		public void SetAttributeProperties(AttributeProperties attributeProperties)
		{
		}

		public void SetResourceProperties(ResourceProperties props)
		{
		}
	}
}
