using System.Collections.Generic;

/*!
\file PersistChildReferences.cs
\brief Child metadata file description.
\details
This file contains definition of the \c PersistChildReferences class.
\~russian
\brief Описание детского файла метаданных.
\details
Данный файл содержит объявление и реализацию класса \c PersistChildReferences.
 */

namespace Ixvera.ctlrsvc.Persist.Core
{
	/** \~english
	\class PersistChildReferences
	\brief This class has methods for holding the instance nodes of a common parent.
	\details
	This holder will maintain an ordered list of the nodes with insertions occurring for new nodes, 
	and empty in the case that all instances have been deleted. Since we have no separate provision 
	for an "index node", this is a good fallback approach.
	\~russian
	\brief Этот класс имеет методы для хранения узлов экземпляров общего родителя.
	\details
	Этот держатель будет поддерживать упорядоченный список узлов, вставляя новые узлы,
	и пустой в случае, если все экземпляры были удалены. Поскольку у нас нет отдельного
	обеспечения для «индексного узла», это хороший альтернативный метод.
	*/
	public class PersistChildReferences
	{
		/** \~english \brief An Empty list of IPersistDomNodes type IList */
		public static readonly IList<IPersistDomNode> EmptyList = new List<IPersistDomNode>();
		/** \~english \brief A list of IPersistDomNodes type LinkedList */
		private readonly LinkedList<IPersistDomNode> mList = new LinkedList<IPersistDomNode>();
		/** \~english \brief A dictionary of IPersistDomNodes key-value pairs according to <int, LinkedListNode> scheme */
		private readonly Dictionary<int, LinkedListNode<IPersistDomNode>> mDictionary =
			new Dictionary<int, LinkedListNode<IPersistDomNode>>();


		/** \~english
		\brief Constructor.
		\details
		Constructor of \c PersistChildReferences class.
		\param[in] node A persist node
		\~russian
		\brief Конструктор.
		\details
		Конструктор класса \c PersistChildReferences.
		\param[in] node Постоянный узел
		*/
		public PersistChildReferences(IPersistDomNode node)
		{
			// The first node is added at the front; a duplicate ObjectId in Add throws from
			// Dictionary.Add.
			mList.AddFirst(node);
			mDictionary.Add(node.ObjectId, mList.First);
		}

		/** \~english
		\brief Get first node
		\details
		A method of the \c PersistChildReferences class that gets the first node of the ordered nodes
		\~russian
		\brief Получить первый узел
		\details
		Метод класса \c PersistChildReferences, получающий первый узел из упорядоченных узлов
		*/
		public IPersistDomNode GetFirstNode()
		{
			// Throws NullReferenceException if the list is empty, for example after all nodes are
			// removed.
			return mList.First.Value;
		}

		/** \~english
		\brief Get all the nodes that match attribute value
		\details
		A method of the \c PersistChildReferences class that returns all the nodes 
		that matches an attribute value
		\param[in] attrValue An attribute value to match the nodes with
		\param[out] matched An out variable for the message, which is true if there is a match and false if no match
		\~russian
		\brief Получить все узлы, которые соответствуют значению атрибута.
		\details
		Метод класса \c PersistChildReferences для возврата всех узлов, которые
		соответствует значению атрибута
		\param[in] attrValue Значение атрибута для сопоставления узлов с 
		\param[out] matched Выходная переменная для сообщения, которая имеет значение true, если есть совпадение и false, если нет совпадения
		*/
		public IList<IPersistDomNode> GetAttributeNodesThatMatches(string attrValue, out bool matched)
		{
			matched = false;
			IList<IPersistDomNode> attributeNodes = new List<IPersistDomNode>();
			foreach (var node in mList)
			{
				// Throws if a node's IntrinsicValue is null; the comparison is exact,
				// case-sensitive string equality.
				if (node.IntrinsicValue.Equals(attrValue))
				{
					attributeNodes.Add(node);
					matched = true;
				}
			}
			return attributeNodes;
		}

		/** \~english
		\brief Get the nodes
		\details
		A method of the \c PersistChildReferences class that returns the nodes
		\param[out] success A out varable for success message (true of false) 
		                    if the give node count is more than 0
		\~russian
		\brief Получить узлы
		\details
		Метод класса \c PersistChildReferences, который возвращает узлы
		\param[out] success Выходная переменная для успешного сообщения (true или false), если количество указанных узлов больше 0
		*/
		public IEnumerable<IPersistDomNode> GetNodes(out bool success)
		{
			success = (mList.Count != 0);
			// Returns the live list, so adding or removing while a caller enumerates it throws.
			return mList;
		}

		/** \~english
		\brief Adds a node to the PersistChildReferences list.
		\details
		A method of the \c PersistChildReferences class that adds a node to the
		end of the list if it is marked for removal, otherwise to the start of the list.
		This method then returns the current node count
		\param[in] item An item node
		\~russian
		\brief Добавляет узел в список PersistChildReferences.
		\details
		Метод класса \c PersistChildReferences, который добавляет узел в
		конец списка, если он помечен для удаления, иначе в начало списка.
		Затем этот метод возвращает текущее количество узлов
		*/
		public int Add(IPersistDomNode item)
		{
			// Nodes marked for removal go to the back, so live nodes stay at the front and the
			// newest live node is first.
			if (item.MarkedForRemoval)
			{
				mList.AddLast(item);
				mDictionary.Add(item.ObjectId, mList.Last);
			}
			else
			{
				mList.AddFirst(item);
				mDictionary.Add(item.ObjectId, mList.First);
			}
			return mList.Count;
		}

		/** \~english
		\brief Removes a node from the PersistChildReferences list.
		\details
		A method of the \c PersistChildReferences class that removes a node
		from the PersistChildReferences linked list together with its identifier.
		This method then returns the current node count
		\param[in] item An item node
		\~russian
		\brief Удаляет узел из списка PersistChildReferences.
		\details
		Метод класса \c PersistChildReferences, который удаляет узел и его идентификатор
		из связанного списка PersistChildReferences. Затем этот метод возвращает текущее количество узлов
		*/
		public int Remove(IPersistDomNode item)
		{
			// Throws KeyNotFoundException if the node is not held here.
			mList.Remove(mDictionary[item.ObjectId]);
			mDictionary.Remove(item.ObjectId);
			return mList.Count;
		}

		/** \~english
		\brief Moves a node to the end of the PersistChildReferences list.
		\details
		A method of the \c PersistChildReferences class that moves a node 
		towards the end of the PersistChildReferences linked list. 
		It first removes it from the list, then it is added to the end of the list, 
		and lastly its entry for the object identifier is updated to the end of the list.
		\param[in] item An item node
		\~russian
		\brief Перемещает узел в конец списка PersistChildReferences.
		\details
		Метод класса \c PersistChildReferences, который перемещает узел
		к концу связанного списка PersistChildReferences. Сначала удаляет его из списка, затем добавляет его в конец списка, 
		и, наконец, запись его идентификатора объекта обновляется до конца списка.
		*/
		public void MoveToEnd(IPersistDomNode item)
		{
			mList.Remove(mDictionary[item.ObjectId]);
			// Adds a new list entry for the item, so the dictionary must be pointed at the new
			// last entry.
			mList.AddLast(item);
			mDictionary[item.ObjectId] = mList.Last;
		}
	}
}
