using System;
using Ixvera.ctlrsvc.Persist.Utility;
using Ixvera.IFace.Persisti;
using Ixvera.Proglibs.Dus;
using System.Collections.Generic;

/*!
\file PersistResourceFactory.cs
\brief File ResourceFactory - description.
\details
This file contains definition and implementation of the \c PersistResourceFactory class.
\~russian
\brief Файл ResourceFactory - описание.
\details
Данный файл содержит объявление и реализацию класса \c PersistResourceFactory.
*/

namespace Ixvera.ctlrsvc.Persist.Core
{
    /** \enclass
    \~english
    \brief Resource Factory class.

    This class manages a factory for the creation of resource templates including
    child templates for subscription and properties.

    \~russian
    \brief Класс ResourceFactory.

    Данный класс управляет фабрикой создания шаблонов ресурсов, включая детские
    шаблоны для подписок и свойств.

    */
    public class PersistResourceFactory : Disposable, IPersistResourceFactory
    {
        /** \~english \brief Persistent store*/
        private readonly PersistStore mStore;
        /** \~english \brief Contains attribute resource explicitly templates */
        private readonly IDictionary<int, List<AttributeItem>> mTemplates =
            new Dictionary<int, List<AttributeItem>>();
        /** \~english \brief Contains resource subtemplates */
        private readonly IDictionary<int, IList<int>> mSubResourceTemplates =
            new Dictionary<int, IList<int>>();

        /** \~english \brief Contains dynamic list resources */
        private readonly List<int> mDynamicListResources = new List<int>();

        /** \~english
        \brief Constructor.
        \details
        Constructor of \c PersistResourceFactory class.
        \param[in] store The persistent store.
        \~russian
        \brief Конструктор.
        \param[in] store Постоянный магазин.
		 */
        public PersistResourceFactory(PersistStore store)
        {
            mStore = store;
        }

        /** \~english \brief Add attribute template */
        public void AddTemplate(int resourceID, List<AttributeItem> attributes)
        {
            // Throws if the resource id already has a template.
            mTemplates.Add(resourceID, attributes);
        }

        /** \~english \brief Add dynamic list template */
        public void AddDynamicListTemplate(int resourceID)
        {
            mDynamicListResources.Add(resourceID);
        }

        /** \~english
        \brief Construct attribute item.
        \details
        Create attribute item based on attribute id, value - for number and notify
        \~russian
        \brief Создать элемент атрибута.
        \details
        Создание элемента атрибута на основе идентификатора, значения атрибута - для номера и уведомления
        */
        public AttributeItem CreateAttributeItem(int id, int val, bool notify = false)
        {
            // The number is passed on as its decimal text.
            return CreateAttributeItem(id, val.ToString(), notify);
        }

        /** \~english
        \brief Construct attribute item.
        \details
        Create attribute item based on attribute id, value and notify
        \~russian
        \brief Создать элемент атрибута.
        \details
        Создание элемента атрибута на основе идентификатора, значения атрибута и уведомления
        */
        public AttributeItem CreateAttributeItem(int id, string val, bool notify = false)
        {
            // Each item gets its own properties object, so changing one item does not touch
            // another.
            var attrProperties = PersistProperties.CreateDefaultAttributeProperties();
            attrProperties.Notification = notify;
            var attrItem = new AttributeItem
            {
                Id = id,
                Properties = attrProperties,
                Value = mStore.getTypeAdaptor(id).ToClient(val)
            };
            return attrItem;
        }

        /** \~english
        \brief Generate template.
        \details
        Generate template
        \~russian
        \brief Создание шаблона.
        \details
        Генерация шаблона
        */
        public bool GenerateTemplate(int id, ResourceProperties props, out IPersistDomNode node)
        {
            // Starts true and ANDs in each step; one failure makes the result false but generation
            // goes on.
            var result = true;
            node = PersistDomNode.Create(mStore, id, props);
            // Sub-resources are built only for ids that also have attribute templates; ids with
            // sub-resources only get none.
            if (mTemplates.ContainsKey(id))
            {
                foreach (var item in mTemplates[id])
                {
                    result &= node.CreateAttribute(item);
                }

                if (mSubResourceTemplates.ContainsKey(id))
                {
                    foreach (var subId in mSubResourceTemplates[id])
                    {
                        IPersistDomNode child;
                        // Sub-resources always get default properties, whatever props the parent
                        // was given.
                        var resProps = PersistProperties.CreateDefaultResourceProperties();

                        // Recursion has no depth check, so a sub-resource list that points back to
                        // an ancestor never ends.
                        result &= GenerateTemplate(subId, resProps, out child);
                        node.AddChild(child);
                    }
                }
            }

            // Dynamic-list marking applies whether or not the id has a template, and is set after
            // the children exist.
            if (mDynamicListResources.Contains(id))
            {
                node.Properties.IsDynamicList = true;
            }

            return result;
        }

        /** \~english \brief DisposeManaged method. */
        public override void DisposeManaged()
        {
            Dus.Trace2("--> Disposing resource template factory...");

            foreach (var templateAttributes in mTemplates.Values)
            {
                foreach (var templateAttribute in templateAttributes)
                {
                    // Clears the shared properties, so items created from templates must not be
                    // used after disposal.
                    templateAttribute.Properties = null;
                }
            }

            Dus.Trace2("<-- Resource template factory disposed");
        }
    }
}
