using Ixvera.IFace.Persisti;
using Ixvera.Proglibs.Dus;
using System.Collections.Generic;
using System.Text;
using System.Xml;

#pragma warning disable RCS1018 // Default enum value

namespace Ixvera.ctlrsvc.Persist.Core
{
	/**
	\class PersistProperties
	\~english
	\brief PersistProperties class.
	
	This class manages the \c Properties XML node.
	
	\~russian
	\brief Класс PersistProperties.
	 */
	public class PersistProperties : IProperties
	{
		/** \~english \brief Default (i.e. serialized) properties of the Persist nodes according to XML file */
		private enum PersistAttributeKeys
		{ ReadOnly, Secret, Backup, Transient, Notification, DynamicList, FactoryDefault }

		/// <summary>
		/// Member names are the exact text written to and read from the XML backup attribute, so
		/// renaming one changes the file format.
		/// </summary>
		private enum BackupTypePersist
		{ none, userinstance, user, engine, service }

		private static IDictionary<BackupTypePersist, BackupType> mBackupMap = new Dictionary<BackupTypePersist, BackupType>
		{
			{BackupTypePersist.engine, BackupType.Engine},
			{BackupTypePersist.none, BackupType.NotBacked},
			{BackupTypePersist.service, BackupType.Service},
			{BackupTypePersist.user, BackupType.UserEngine},
			{BackupTypePersist.userinstance, BackupType.UserInstance}
		};

		/// <summary>
		/// Names are escaped so the labels come out as the lowercase text "true" and "false" that
		/// the XML uses.
		/// </summary>
		private enum BoolPersist
		{ @true, @false }

		private static IDictionary<BoolPersist, bool> mBoolMap = new Dictionary<BoolPersist, bool>
		{
			{BoolPersist.@false, false},
			{BoolPersist.@true, true},
		};

		/// <summary>
		/// Maps the persisted ReadOnly flag: "true" means READ, "false" means READ_WRITE.
		/// </summary>
		private static IDictionary<BoolPersist, AccessType> mAccessMap = new Dictionary<BoolPersist, AccessType>
		{
			{BoolPersist.@true, AccessType.READ},
			{BoolPersist.@false, AccessType.READ_WRITE}
		};

		/// <summary>
		/// Converts between attribute names in the XML and the enum members; the labels are the
		/// member names.
		/// </summary>
		private static PropertyEnumAdaptor<PersistAttributeKeys> mKeys = new PropertyEnumAdaptor<PersistAttributeKeys>();

		private static PropertyEnumAdaptor<BackupTypePersist> mBackupTypeValues = new PropertyEnumAdaptor<BackupTypePersist>();

		private static PropertyEnumAdaptor<BoolPersist> mBoolTypeValues = new PropertyEnumAdaptor<BoolPersist>();


		#region managed instance data and related accessors
		/** \~english \brief Parent */
		private readonly PersistDomNode mParent;

		/** \~english \brief Related to resource */
		private readonly bool mRelatedToResource;
        #endregion

		/** \~english \brief Access type */
		private AccessType mAccessType;
		/** \~english \brief Is Secret */
		private bool mIsSecret;
		/** \~english \brief Backup type */
		private BackupType mBackupType;
		/** \~english \brief Is Dynamic List */
		private bool mIsDynamicList;
		/** \~english \brief Is Temporary */
		private bool mIsTemporary;
		/** \~english \brief Raise Notification */
		private bool mRaiseNotification;

		/**
		\~english
		\brief Access type.
		\details
		Getter and setter for the HasAccessType property.
		\~russian
		\brief Тип доступа.
		*/
		public AccessType HasAccessType
		{
			// Stored value only; changing the XML attribute outside this object does not refresh
			// it.
			get
			{
				return mAccessType;
			}

			set
			{
				// Writes the XML attribute first and keeps the returned value, so memory and XML
				// agree after every set.
				mAccessType = SetXmlAccessAttribute(value);
			}
		}

		/**
		\~english
		\brief Backup type.
		\details
		Getter and setter for the HasBackupType property.
		\~russian
		\brief Тип резервного копирования.
		*/
		public BackupType HasBackupType
		{
			get
			{
				return mBackupType;
			}

			set
			{
				// NOT_DEFINED writes nothing, so an existing backup attribute stays in the XML
				// while memory reads NOT_DEFINED.
				mBackupType = SetXmlBackupAttribute(value);
			}
		}

		/**
		\~english
		\brief Dynamic List.
		\details
		Getter and setter for the IsDynamicList property.
		\~russian
		\brief Динамический список.
		*/
		public bool IsDynamicList
		{
			get
			{
				return mIsDynamicList;
			}

			set
			{
				// Setting false leaves any existing "true" attribute in the XML; only true writes
				// to the node.
				mIsDynamicList = SetXmlDynamicListAttribute(value);
			}
		}

		/**
		\~english
		\brief Temporary.
		\details
		Getter and setter for the IsTemporary property.
		\~russian
		\brief Временный.
		*/
		public bool IsTemporary
		{
			get
			{
				return mIsTemporary;
			}

			set
			{
				// As with the other flags, false is kept only in memory and leaves the XML
				// untouched.
				mIsTemporary = SetXmlTemporaryAttribute(value);
			}
		}

		/**
		\~english
		\brief Raise Notification.
		\details
		Getter and setter for the Raise Notification property.
		\~russian
		\brief Получить уведомление.
		*/
		public bool RaiseNotification
		{
			get
			{
				return mRaiseNotification;
			}

			set
			{
				// Only true writes the attribute; false does not remove an existing one.
				mRaiseNotification = SetXmlNotificationAttribute(value);
			}
		}

		/**
		\~english
		\brief Is read only.
		\details
		Getter for the IsReadOnly property.
		\~russian
		\brief Является только для чтения.
		*/
		public bool IsReadOnly
		{
			get
			{
				// Derived from the access type; NOT_DEFINED and READ_WRITE both give false.
				return mAccessType == AccessType.READ;
			}
		}

		/**
		\~english
		\brief Is Secret.
		\details
		Getter and setter for the IsSecret property.
		\~russian
		\brief Secret.
		*/
		public bool IsSecret
		{
			get
			{
				return mIsSecret;
			}

			set
			{
				// Only true writes the attribute; false does not remove an existing one.
				mIsSecret = SetXmlSecretAttribute(value);
			}
		}

		#region CreateProperties
		/** \~english
		\brief Constructor.
		\details
		Constructor of \c PersistProperties class.
		\param[in] parent The parent of the class.
		\param[in] relatedToResource If property is resource
		\~russian
		\brief Конструктор.
		\param[in] parent Родительский элемент класса.
		\param[in] relatedToResource Если свойство ресурса
		 */
		internal PersistProperties(PersistDomNode parent, bool relatedToResource)
		{
			mParent = parent;
			mRelatedToResource = relatedToResource;

			// Defaults must be set before reading, since the XML only carries attributes that
			// differ from them.
			mAccessType = AccessType.READ_WRITE;
			mIsSecret = false;
			mBackupType = BackupType.NOT_DEFINED;
			mIsDynamicList = false;
			mIsTemporary = false;
			mRaiseNotification = false;

			// Resource and attribute nodes accept different attribute sets; any attribute not
			// allowed for the kind is reported as fatal.
			if (relatedToResource)
			{
				ReadXmlResourceProperties();
			}
			else
			{
				ReadXmlAttributeProperties();
			}
		}
		#endregion

		#region GetAttributeProperties/GetResourceProperties
		/** \~english
		\brief Returns the properties the associated attribute according to the Common Interface.
		\details
		Returns the properties the associated attribute according to the Common
		Interface, resolving defaults and inherited properties according to the
		rules of the library and ServerProxy.
		\~russian
		\brief Возвращает свойства соответствующего атрибута в соответствии с Common Interface.*/
		public AttributeProperties GetAttributeProperties()
		{
			// Dynamic-list is not part of AttributeProperties, so it is not copied here.
			return new AttributeProperties
			{
				Access = mAccessType,
				Backup = mBackupType,
				Notification = mRaiseNotification,
				Temporary = mIsTemporary,
				Secret = mIsSecret,
			};
		}

		/** \~english
		\brief Setters for attribute properties.
		\details
		Used when constructing properties from attribute protocol message (UHI).
		\~russian
		\brief сеттеры атрибута свойств. */
		public void SetAttributeProperties(AttributeProperties props)
		{
			HasAccessType = props.Access;
			HasBackupType = props.Backup;
			IsTemporary = props.Temporary;
			RaiseNotification = props.Notification;
			// A missing secret value counts as false, which writes nothing to the XML.
			if (!props.HasSecret)
			{
				IsSecret = false;
			}
			else
			{
				IsSecret = props.Secret.Value;
			}
		}

		/** \~english
		\brief Setters for resource properties.
		\details
		Used when constructing properties from resource protocol message (UHI).
		\~russian
		\brief Сеттеры свойств ресурса.
		*/
		public void SetResourceProperties(ResourceProperties props)
		{
			// Notification and secret are not resource properties and are left as they are.
			HasAccessType = props.Access;
			HasBackupType = props.Backup;
			IsTemporary = props.Temporary;
			IsDynamicList = props.DynamicList;
		}

		/** \~english
		\brief toString() type method.
		\details
		The toString() conversion method common to many classes.
		\~russian
		\brief Метод toString()
		\details
		Метод преобразования toString(), общий для многих классов.
		*/
		public override string ToString()
		{
			StringBuilder b = new StringBuilder();
			// Secret is not included in this text.
			b.Append("[access:" + mAccessType.ToString())
				.Append(" backup:" + mBackupType.ToString())
				.Append(" notify:" + mRaiseNotification.ToString())
				.Append(" temporary:" + mIsTemporary.ToString())
				.Append(" dynamiclist:" + mIsDynamicList.ToString())
				.Append("]");

			return b.ToString();
		}
        #endregion

        #region Resource factory helpers
		/** \~english
		\brief Returns default resource properties.
		\details
		Returns the default properties for a resource.
		\~russian
		\brief Возвращает свойства ресурса по умолчанию.
		 */
		public static ResourceProperties CreateDefaultResourceProperties(bool isDynamic = false, bool isTemporary = false)
		{
			// Used for sub-resources built by the template factory.
			return new ResourceProperties
			{
				Access = AccessType.READ_WRITE,
				Backup = BackupType.NOT_DEFINED,
				DynamicList = isDynamic,
				Temporary = isTemporary
			};
		}

		/** \~english
		\brief Returns default attribute properties.
		\details
		Returns the default properties for an attribute.
		\~russian
		\brief Возвращает свойства атрибута по умолчанию.
		*/
		public static AttributeProperties CreateDefaultAttributeProperties(
			AccessType accessType = AccessType.READ_WRITE,
			BackupType backupType = BackupType.NOT_DEFINED,
			bool notification = false,
			bool temporary = false)
		{
			return new AttributeProperties
			{
				Access = accessType,
				Backup = backupType,
				Notification = notification,
				Temporary = temporary
			};
		}
		#endregion


		/** \~english \brief Reads resource's properties from XML file */
		private void ReadXmlResourceProperties()
		{
			PersistAttributeKeys attrKey;
			// Every attribute on the node must be a known key; name and value are both
			// case-sensitive.
			foreach (XmlAttribute attr in mParent.Node.Attributes)
			{
				if (mKeys.TryGetValue(attr.Name, out attrKey))
				{
					switch (attrKey)
					{
						case PersistAttributeKeys.Backup:
							// An unknown value label makes GetEnumValue throw
							// AdaptorConversionException before the map lookup.
							HasBackupType = mBackupMap[mBackupTypeValues.GetEnumValue(attr.Value)];
							break;
						case PersistAttributeKeys.DynamicList:
							IsDynamicList = mBoolMap[mBoolTypeValues.GetEnumValue(attr.Value)];
							break;
						case PersistAttributeKeys.ReadOnly:
							// The setter returns before writing XML for resources, so reading back
							// does not rewrite this attribute.
							HasAccessType = mAccessMap[mBoolTypeValues.GetEnumValue(attr.Value)];
							break;
						case PersistAttributeKeys.Transient:
							IsTemporary = mBoolMap[mBoolTypeValues.GetEnumValue(attr.Value)];
							break;
						// Known keys that are not valid for a resource, such as Secret or
						// Notification, land here.
						default:
							Dus.Fatal($"Invalid resource property detected.  Path: {mParent.Path} Name/value: {attr.Name}/{attr.Value} ");
							break;
					}
				}
				else
				{
					Dus.Fatal($"Invalid resource property detected. Path: {mParent.Path} Name/value: {attr.Name}/{attr.Value} ");
				}
			}
		}

		/** \~english \brief Reads attribute's properties from XML file */
		private void ReadXmlAttributeProperties()
		{
			PersistAttributeKeys attrKey;
			foreach (XmlAttribute attr in mParent.Node.Attributes)
			{
				if (mKeys.TryGetValue(attr.Name, out attrKey))
				{
					switch (attrKey)
					{
						// Allowed on attribute nodes but carries no property, so it is read and
						// ignored.
						case PersistAttributeKeys.FactoryDefault:
							// do nothing. This is the default behavior
							break;
						case PersistAttributeKeys.Backup:
							HasBackupType = mBackupMap[mBackupTypeValues.GetEnumValue(attr.Value)];
							break;
						case PersistAttributeKeys.Notification:
							RaiseNotification = mBoolMap[mBoolTypeValues.GetEnumValue(attr.Value)];
							break;
						case PersistAttributeKeys.ReadOnly:
							HasAccessType = mAccessMap[mBoolTypeValues.GetEnumValue(attr.Value)];
							break;
						case PersistAttributeKeys.Transient:
							IsTemporary = mBoolMap[mBoolTypeValues.GetEnumValue(attr.Value)];
							break;
						case PersistAttributeKeys.Secret:
							IsSecret = mBoolMap[mBoolTypeValues.GetEnumValue(attr.Value)];
							break;
						// Only DynamicList reaches here, since it is not allowed on attribute
						// nodes.
						default:
							Dus.Fatal($"Invalid attribute property detected. Path: {mParent.Path} Name/value: {attr.Name}/{attr.Value} ");
							break;
					}
				}
				else
				{
					Dus.Fatal($"Invalid attribute property detected. Path: {mParent.Path} Name/value: {attr.Name}/{attr.Value} ");
				}
			}
		}

		/** \~english \brief Sets XML access type attribute */
		private AccessType SetXmlAccessAttribute(AccessType type)
		{
			// ignore readonly attribute set (default is read_write)
			if (mRelatedToResource) return type;

			// For resources the attribute is never written, so a resource's ReadOnly only comes
			// from reading the XML.
			var attrKey = mKeys.GetLabelValue(PersistAttributeKeys.ReadOnly);
			switch (type)
			{
				case AccessType.READ:
					// readonly
					mParent.Node.SetAttribute(attrKey, mBoolTypeValues.GetLabelValue(BoolPersist.@true));
					break;
				case AccessType.READ_WRITE:
					// read_write
					mParent.Node.SetAttribute(attrKey, mBoolTypeValues.GetLabelValue(BoolPersist.@false));
					break;
				// NOT_DEFINED writes nothing, so any existing ReadOnly attribute is kept.
				case AccessType.NOT_DEFINED:
					break;
				default:
					Dus.Fatal("Unknown access types: " + type);
					break;
			}
			return type;
		}

		/** \~english \brief Sets XML backup type attribute */
		private BackupType SetXmlBackupAttribute(BackupType type)
		{
			var attrKey = mKeys.GetLabelValue(PersistAttributeKeys.Backup);
			switch (type)
			{
				case BackupType.Engine:
					mParent.Node.SetAttribute(attrKey, mBackupTypeValues.GetLabelValue(BackupTypePersist.engine));
					break;
				case BackupType.NotBacked:
					mParent.Node.SetAttribute(attrKey, mBackupTypeValues.GetLabelValue(BackupTypePersist.none));
					break;
				case BackupType.Service:
					mParent.Node.SetAttribute(attrKey, mBackupTypeValues.GetLabelValue(BackupTypePersist.service));
					break;
				case BackupType.UserEngine:
					mParent.Node.SetAttribute(attrKey, mBackupTypeValues.GetLabelValue(BackupTypePersist.user));
					break;
				case BackupType.UserInstance:
					mParent.Node.SetAttribute(attrKey, mBackupTypeValues.GetLabelValue(BackupTypePersist.userinstance));
					break;
				case BackupType.NOT_DEFINED:
					break;
				default:
					Dus.Fatal("Unknown backup type: " + type);
					break;
			}
			return type;
		}

		/** \~english \brief Sets XML dynamiclist type attribute */
		private bool SetXmlDynamicListAttribute(bool isDynamicList)
		{
			var attrKey = mKeys.GetLabelValue(PersistAttributeKeys.DynamicList);
			if (isDynamicList)
			{
				mParent.Node.SetAttribute(attrKey, mBoolTypeValues.GetLabelValue(BoolPersist.@true));
			}

			return isDynamicList;
		}

		/** \~english \brief Sets XML temporary attribute */
		private bool SetXmlTemporaryAttribute(bool isTemporary)
		{
			var attrKey = mKeys.GetLabelValue(PersistAttributeKeys.Transient);
			if (isTemporary)
			{
				mParent.Node.SetAttribute(attrKey, mBoolTypeValues.GetLabelValue(BoolPersist.@true));
			}

			return isTemporary;
		}

		/** \~english \brief Sets XML Secret attribute */
		private bool SetXmlSecretAttribute(bool isSecret)
		{
			var attrKey = mKeys.GetLabelValue(PersistAttributeKeys.Secret);
			if (isSecret)
			{
				mParent.Node.SetAttribute(attrKey, mBoolTypeValues.GetLabelValue(BoolPersist.@true));
			}

			return isSecret;
		}

		/** \~english \brief Sets XML Notification attribute */
		private bool SetXmlNotificationAttribute(bool isNotification)
		{
			var attrKey = mKeys.GetLabelValue(PersistAttributeKeys.Notification);
			if (isNotification)
			{
				mParent.Node.SetAttribute(attrKey, mBoolTypeValues.GetLabelValue(BoolPersist.@true));
			}

			return isNotification;
		}
	}
}
