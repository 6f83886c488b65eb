/*
 * Keeps the registrations of client notification handlers for resource and attribute changes, and
 * fans each change out to them. Every registration is an ActiveHandler pairing a client session
 * with its handler and is stored twice: in a global table keyed by node (and, for resources, by
 * notify kind) to find recipients, and in a per-session table keyed by session id to drop
 * everything a session owns. Adding, removing and deactivating keep both tables and an atomic
 * total in step. Handlers are not called directly but scheduled on each session's own scheduler.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Ixvera.IFace.AO;
using Ixvera.IFace.Persisti;
using Ixvera.Proglibs.Dus;
using Ixvera.ctlrsvc.Persist.Core;
using Ixvera.ctlrsvc.Persist.Utility;

namespace Ixvera.ctlrsvc.Persist
{
    /// <summary>
    /// Pairs a client session with one of its handlers; deriving from Tuple gives it value
    /// equality, so a new pair built from the same session and handler equals the stored one, which
    /// is how RemoveHandler finds it.
    /// </summary>
    public sealed class ActiveHandler<T> : Tuple<IClientSession, T>
    {
        public IActiveObject ActiveObject
        {
            get { return Item1.Scheduler; }
        }

        public IClientSession ClientSession
        {
            get { return Item1; }
        }

        public T Handler
        {
            get { return Item2; }
        }

        public ActiveHandler(IClientSession session, T handler)
            : base(session, handler)
        {
        }

        public void Dispose()
        {
        }
    }

    public sealed class ResourceEventStore
    {
        private int mTotalCount;
        private readonly IPersistServer mServer;

        public ResourceEventStore(IPersistServer server)
        {
            mServer = server;
        }

        public int Total { get { return mTotalCount; } }

        public IList<ActiveHandler<INotifyResource>> this[IPersistDomNode pdn, ResourceNotifyType type]
        {
            get { return mHandlerStore[pdn, type]; }
        }

        /// <summary>
        /// Per-session view keyed by SessionId; entries are created on first Add and never removed
        /// in this class, so DeactivateHandlersFor can index it directly.
        /// </summary>
        private readonly ConcurrentDictionary<int, ConcurrentTable2D<IPersistDomNode, ResourceNotifyType, ActiveHandler<INotifyResource>>> mSessionHandlerStore = new ConcurrentDictionary<int, ConcurrentTable2D<IPersistDomNode, ResourceNotifyType, ActiveHandler<INotifyResource>>>();
        private readonly ConcurrentTable2D<IPersistDomNode, ResourceNotifyType, ActiveHandler<INotifyResource>> mHandlerStore = new ConcurrentTable2D<IPersistDomNode, ResourceNotifyType, ActiveHandler<INotifyResource>>();
        
        /// <summary>
        /// The kinds DeactivateHandlersFor sweeps; a new ResourceNotifyType must be listed here or
        /// its handlers survive node deactivation.
        /// </summary>
        private static readonly IList<ResourceNotifyType> mNotifyTypes = new List<ResourceNotifyType>
        {
            ResourceNotifyType.ResourceAdded,
            ResourceNotifyType.ResourceRemoved,
            ResourceNotifyType.ResourceReplaced,
            ResourceNotifyType.ResourceUpdated
        };

        /// <summary>
        /// Maps the core change kind to the client kind; any other value throws PersistException,
        /// so ResourceChanged fails before scheduling anything.
        /// </summary>
        private ResourceNotifyType Translate(ResourceCoreNotifyType coreNotifyType)
        {
            switch (coreNotifyType)
            {
                case ResourceCoreNotifyType.Added:
                    return ResourceNotifyType.ResourceAdded;
                case ResourceCoreNotifyType.Removed:
                    return ResourceNotifyType.ResourceRemoved;
                case ResourceCoreNotifyType.Replaced:
                    return ResourceNotifyType.ResourceReplaced;
                case ResourceCoreNotifyType.Updated:
                    return ResourceNotifyType.ResourceUpdated;
                default:
                    throw new PersistException(string.Format("Invalid notify type"));
            }
        }

        public void Add(IClientSession session, ResourceNotifyType type, INotifyResource handler)
        {
            // The handler is filed under the session's own node, not a node passed in; the
            // session's table is made on its first registration.
            var sessionTable = mSessionHandlerStore.GetOrAdd(session.SessionId, new ConcurrentTable2D<IPersistDomNode, ResourceNotifyType, ActiveHandler<INotifyResource>>());
            
            var active = new ActiveHandler<INotifyResource>(session, handler);
            sessionTable.Add(session.Node, type, active);
            mHandlerStore.Add(session.Node, type, active);
            // The count changes atomically, since sessions add and remove on their own threads.
            Interlocked.Increment(ref mTotalCount);
        }

        /// <summary>
        /// Schedules each handler registered on the node for this kind on its session's scheduler,
        /// with the ids taken now.
        /// </summary>
        public void ResourceChanged(IPersistDomNode node, ResourceCoreNotifyType coreNotifyType, IPersistDomNode resourceChanged)
        {
            var type = Translate(coreNotifyType);
            var resourceId = node.ObjectId;
            var changedResourceId = resourceChanged.ObjectId;
            // The handlers are copied so the loop runs over a snapshot that registrations added or
            // removed meanwhile do not disturb. Each iteration has its own handler variable, so
            // every scheduled call reaches its own handler, and all receive the ids read above.
            foreach (var handler in new List<ActiveHandler<INotifyResource>>(mHandlerStore[node, type]))
            {
                handler.ActiveObject.Schedule(() => handler.Handler.ResourceChanged(type, resourceId, changedResourceId));
            }
        }

        /// <summary>
        /// Runs once per kind in mNotifyTypes; each handler on the node is removed from the global
        /// table and its session's table, then the total drops by one. Indexing the session store
        /// works because Add creates the entry before the handler reaches the global table.
        /// </summary>
        public void DeactivateHandlersFor(IPersistDomNode node)
        {
            foreach (var type in mNotifyTypes)
            {
                foreach (var handler in new List<ActiveHandler<INotifyResource>>(mHandlerStore[node, type]))
                {
                    mHandlerStore.Remove(node, type, handler);
                    mSessionHandlerStore[handler.ClientSession.SessionId].Remove(node, type, handler);
                    handler.Dispose();
                    Interlocked.Decrement(ref mTotalCount);
                }
            }
        }

        public void RemoveHandler(IClientSession session, IPersistDomNode node, ResourceNotifyType type, INotifyResource handler)
        {
            ConcurrentTable2D<IPersistDomNode, ResourceNotifyType, ActiveHandler<INotifyResource>> sessionTable;
            // An unknown session, a node and kind with no handlers, or a pair not registered
            // leaves both tables and the total unchanged.
            if (mSessionHandlerStore.TryGetValue(session.SessionId, out sessionTable))
            {
                var handlers = sessionTable[node, type];
                if (handlers.Count > 0)
                {
                    var activeTarget = new ActiveHandler<INotifyResource>(session, handler);
                    if (handlers.Contains(activeTarget))
                    {
                        // The pair is removed from both tables by the same node-and-kind key, then
                        // the total drops by one.
                        var key = new Tuple<IPersistDomNode, ResourceNotifyType>(node, type);
                        mHandlerStore.Remove(key, activeTarget);
                        sessionTable.Remove(key, activeTarget);

                        activeTarget.Dispose();
                        Interlocked.Decrement(ref mTotalCount);
                    }
                }
            }
        }

        /// <summary>
        /// Removes every handler the session registered, across all nodes and kinds, from both
        /// tables, lowering the total once per handler; the session's entry itself stays. Two
        /// handlers on one node and one on another lower Total by three.
        /// </summary>
        internal void RemoveHandlersFor(ServerSession session)
        {
            ConcurrentTable2D<IPersistDomNode, ResourceNotifyType, ActiveHandler<INotifyResource>> sessionTable;
            if (mSessionHandlerStore.TryGetValue(session.SessionId, out sessionTable))
            {
                foreach (var kv in sessionTable.Content)
                {
                    // The list is copied because the loop removes from the same table it reads.
                    foreach (var handler in new List<ActiveHandler<INotifyResource>>(kv.Value))
                    {
                        mHandlerStore.Remove(kv.Key, handler);
                        sessionTable.Remove(kv.Key, handler);

                        handler.Dispose();
                        Interlocked.Decrement(ref mTotalCount);
                    }
                }
            }
        }
    }

    public class AttributeEventStore
    {
        private int mTotalCount;
        private readonly IPersistServer mServer;

        //List < client, < node, handler > >
        private readonly ConcurrentDictionary<int, ConcurrentTable1D<IPersistDomNode, ActiveHandler<INotifyAttribute>>> mSessionHandlerStore = new ConcurrentDictionary<int, ConcurrentTable1D<IPersistDomNode, ActiveHandler<INotifyAttribute>>>();
        private readonly ConcurrentTable1D<IPersistDomNode, ActiveHandler<INotifyAttribute>> mHandlerStore = new ConcurrentTable1D<IPersistDomNode, ActiveHandler<INotifyAttribute>>();

        public AttributeEventStore(IPersistServer server)
        {
            mServer = server;
        }

        public int Total { get { return mTotalCount; } }

        public IList<ActiveHandler<INotifyAttribute>> this[IPersistDomNode pdn]
        {
            get { return mHandlerStore[pdn]; }
        }

        /// <summary>
        /// Same scheme as the resource store without a kind: one registration per call, filed under
        /// the session's own node in both tables.
        /// </summary>
        public void Add(IClientSession session, INotifyAttribute handler)
        {
            var sessionTable = mSessionHandlerStore.GetOrAdd(session.SessionId, new ConcurrentTable1D<IPersistDomNode, ActiveHandler<INotifyAttribute>>());
            
            var active = new ActiveHandler<INotifyAttribute>(session, handler);
            sessionTable.Add(session.Node, active);
            mHandlerStore.Add(session.Node, active);
            Interlocked.Increment(ref mTotalCount);
        }

        /// <summary>
        /// Schedules each handler registered on the parent resource on its session's scheduler,
        /// with the ids and values taken now.
        /// </summary>
        public void AttributeChanged(IPersistDomNode attribute, IPersistDomNode parentResource, string strval, int intval, bool isIntegerKind, bool deprecated)
        {
            // Recipients are those registered on the parent resource, not on the attribute node;
            // the resource is sent by object id and the attribute by type id.
            var resourceId = parentResource.ObjectId;
            var attributeId = attribute.TypeId;
            foreach (var handler in new List<ActiveHandler<INotifyAttribute>>(mHandlerStore[parentResource]))
            {
                handler.ActiveObject.Schedule(() => handler.Handler.AttributeChanged(resourceId, attributeId, strval, intval, isIntegerKind, deprecated));
            }
        }

        /// <summary>
        /// Drops all of the session's registrations from both tables and lowers the total per
        /// handler, leaving the session's emptied table in place.
        /// </summary>
        public void RemoveHandlersFor(ServerSession session)
        {
            ConcurrentTable1D<IPersistDomNode, ActiveHandler<INotifyAttribute>> sessionTable;
            if (mSessionHandlerStore.TryGetValue(session.SessionId, out sessionTable))
            {
                foreach (var kv in sessionTable.Content)
                {
                    foreach (var handler in new List<ActiveHandler<INotifyAttribute>>(kv.Value))
                    {
                        mHandlerStore.Remove(kv.Key, handler);
                        sessionTable.Remove(kv.Key, handler);

                        handler.Dispose();
                        Interlocked.Decrement(ref mTotalCount);
                    }
                }
            }
        }

        public void DeactivateHandlersFor(IPersistDomNode node)
        {
            // Snapshot of the node's handlers; each is removed from the global table and from its
            // session's table, which Add created before storing the handler globally.
            foreach (var handler in new List<ActiveHandler<INotifyAttribute>>(mHandlerStore[node]))
            {
                mHandlerStore.Remove(node, handler);
                mSessionHandlerStore[handler.ClientSession.SessionId].Remove(node, handler);

                handler.Dispose();
                Interlocked.Decrement(ref mTotalCount);
            }
        }

        /// <summary>
        /// Does nothing unless the session has a table and this session-and-handler pair is
        /// registered on the node; otherwise both tables lose it and the total drops by one.
        /// </summary>
        public void RemoveHandler(IClientSession session, IPersistDomNode node, INotifyAttribute handler)
        {
            ConcurrentTable1D<IPersistDomNode, ActiveHandler<INotifyAttribute>> sessionTable;
            if (mSessionHandlerStore.TryGetValue(session.SessionId, out sessionTable))
            {
                var handlers = sessionTable[node];
                if (handlers.Count > 0)
                {
                    var activeTarget = new ActiveHandler<INotifyAttribute>(session, handler);
                    if (handlers.Contains(activeTarget))
                    {
                        mHandlerStore.Remove(node, activeTarget);
                        sessionTable.Remove(node, activeTarget);

                        activeTarget.Dispose();
                        Interlocked.Decrement(ref mTotalCount);
                    }
                }
            }
        }

        /// <summary>
        /// Traces the global element count, then per session the number of registered nodes and the
        /// handlers summed over them; 3 handlers on one node and 1 on another report 2 nodes and 4
        /// handlers.
        /// </summary>
        internal void DisplayRemaining()
        {
            Dus.Trace2(string.Format("# remaining in global store: {0}", mHandlerStore.GetTotalNofElements()));

            foreach (var clientId in mSessionHandlerStore.Keys)
            {
                var count = 0;

                Dus.Trace2(string.Format("# remaining nodes registered for session id: {0} count :{1}", clientId, mSessionHandlerStore[clientId].Content.Count));
                foreach (var handlers in mSessionHandlerStore[clientId].Content.Values) count += handlers.Count;

                Dus.Trace2(string.Format("# remaining handlers registered for session id: {0} count :{1}", clientId, count));
            }
        }
    }
}
