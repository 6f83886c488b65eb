/*
 * Gives a client one handle onto one node of a persisted tree. Each public operation takes the
 * server active object's lock, runs its body through the session's FunctionWrapper TryCatch and
 * forwards the call to the node. Any node that comes back is wrapped in a new handle through
 * Create. The constructor increments the node's count and DisposeUnmanaged decrements it, cleaning
 * the node at zero. Subscriptions register this handle with the server's attribute or resource
 * event stores, and attribute values travel as strings, with ints written by ToString and booleans
 * as "1"/"0".
 */
using Ixvera.ctlrsvc.Persist.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using Ixvera.ctlrsvc.Persist.Utility;
using Ixvera.IFace.Persisti;
using Ixvera.ctlrsvc.Persist.Types;
using Ixvera.IFace.AO;
using Ixvera.Proglibs.Dus;

namespace Ixvera.ctlrsvc.Persist
{
    /// <summary>
    /// Handle objects are built only through Create, because the constructor is private. The node's
    /// Increment/Decrement count is what ties a handle's lifetime to the cleanup of its node.
    /// </summary>
    public class PersistResourceClientSession: Disposable, IResource, IClientSession
    {
        #region private fields
        /// <summary>
        /// Copied from the session at construction and exposed as Scheduler. It is a different
        /// object from ServerActiveObject, whose lock guards every node call here.
        /// </summary>
        private readonly IActiveObject mClientActiveObject;
        /// <summary>
        /// Supplies the server lock, the FunctionWrapper and the PendingUnregister flag, and is
        /// passed unchanged to every child handle this class creates.
        /// </summary>
        private readonly ServerSession mServerSession;
        /// <summary>
        /// Used for its AttributeEventStore and ResourceEventStore, and handed on to child handles.
        /// </summary>
        private readonly IPersistServer mServer;
        private readonly IPersistDomNode mNode;
        #endregion

        #region AO implementation
        /// <summary>
        /// Uses the session's ToString, the same text that CreateMessage and the unsubscribe traces
        /// embed.
        /// </summary>
        public string ClientName => mServerSession.ToString();
        public int SessionId => mServerSession.SessionId;
        /// <summary>
        /// The lock argument is not read; the session's current function wrapper is returned as is.
        /// </summary>
        public FunctionWrapper SinglePointAccess(IActiveLock l) => mServerSession.GetFunctionWrapper();
        public IActiveObject Scheduler { get { return mClientActiveObject; } }
        public IPersistDomNode Node { get { return mNode; } }

        /// <summary>
        /// node must not be null, since Increment is called on it. Each construction adds one to
        /// its count, and the matching decrement happens only in DisposeUnmanaged.
        /// </summary>
        private PersistResourceClientSession(IPersistServer server, ServerSession serverSession, IPersistDomNode node)
        {
            mClientActiveObject = serverSession.ClientActiveObject;
            mServer = server;
            mServerSession = serverSession;
            mNode = node;
            mNode.Increment();
        }

        /// <summary>
        /// Every method that returns an IResource goes through here, so each returned handle adds
        /// one count to its node and has to be disposed to balance it.
        /// </summary>
        public static PersistResourceClientSession Create(IPersistServer server, ServerSession serverSession, IPersistDomNode node)
        {
            return new PersistResourceClientSession(server, serverSession, node);
        }

        /// <summary>
        /// Nothing is released here; all node release work is in DisposeUnmanaged.
        /// </summary>
        public override void DisposeManaged()
        {
        }

        /// <summary>
        /// Runs under the same server lock as the other operations, so the decrement cannot
        /// interleave with a node call from another handle on this session.
        /// </summary>
        public override void DisposeUnmanaged()
        {
            using (mServerSession.ServerActiveObject.Lock())
            {
                FunctionWrapper functionWrapper = mServerSession.GetFunctionWrapper();
                // When the session no longer has a function wrapper, the decrement is skipped and
                // the node's count stays as it was.
                if (functionWrapper != null)
                {
                    functionWrapper.TryCatch(() =>
                    {
                        DusTrace3("DisposeUnmanaged administration cleanup");

                        // Example: two handles on one node give a count of 2; disposing the first
                        // leaves 1 and no cleanup, and disposing the second reaches 0 and calls
                        // Clean.
                        if (mNode.Decrement() == 0)
                            mNode.Clean();
                    });
                }
            }
        }
        #endregion

        /// <summary>
        /// newResource has to be a PersistResourceClientSession, because its private node is what
        /// gets attached under this handle's node.
        /// </summary>
        public bool AddChildResource(IResource newResource)
        {
            using (mServerSession.ServerActiveObject.Lock())
                return mServerSession.GetFunctionWrapper().TryCatch(() =>
                {
                    DusTrace3("AddChildResource()");

                    PersistResourceClientSession newResourceObj = newResource as PersistResourceClientSession;
                    return mNode.AddChild(newResourceObj.mNode);
                });
        }

        /// <summary>
        /// SetDefaultProperties runs on the caller's item before the node sees it, so the passed
        /// AttributeItem is changed by this call.
        /// </summary>
        public bool CreateAttribute(AttributeItem attrItem)
        {
            using (mServerSession.ServerActiveObject.Lock())
                return mServerSession.GetFunctionWrapper().TryCatch(() =>
                {
                    DusTrace3("CreateAttribute()");

                    attrItem.SetDefaultProperties();
                    return mNode.CreateAttribute(attrItem);
                });
        }
        public bool DeleteAttribute(int attrId)
        {
            using (mServerSession.ServerActiveObject.Lock())
                return mServerSession.GetFunctionWrapper().TryCatch(() =>
                {
                    DusTrace3("DeleteAttribute():");
                    return mNode.DeleteAttribute(attrId);
                });
        }
        /// <summary>
        /// Unlike the lookups with an out success flag, a missing child makes DusAssert throw a
        /// PersistException naming the id as a Resources value. What the caller then sees depends
        /// on the wrapper's TryCatch.
        /// </summary>
        public IResource GetChildResource(int id)
        {
            using (mServerSession.ServerActiveObject.Lock())
                return mServerSession.GetFunctionWrapper().TryCatch(() =>
                    {
                        DusTrace3("GetChildResource()");
                        bool success = false;
                        var node = mNode.GetChildResource(id, out success);
                    DusAssert<Resources>(success, "GetChildResource()", id);
                        return Create(mServer, mServerSession, node);
                    });
        }

        /// <summary>
        /// The success flag is set inside the lambda and surfaced through TryCatch's out overload.
        /// The node returned by the lookup is passed to Create whatever the flag holds.
        /// </summary>
        public IResource GetChildResourceByAttributeValue(int id, string value, out bool success)
        {
            using (mServerSession.ServerActiveObject.Lock())
                return mServerSession.GetFunctionWrapper().TryCatch(out success, new FuncO<bool, IResource>((out bool _success) => 
                    {
                        DusTrace3("GetChildResourceByAttributeValue()");
                        // Passes true as the last argument;
                        // GetChildResourceByUnconvertedAttributeValue calls the same node method
                        // with false, and that is the only difference between the two.
                        var node = mNode.GetChildResourceByAttributeValue(id, value, out _success, true);
                        return Create(mServer, mServerSession, node);
                    }));
        }

        public IResource GetChildResourceByUnconvertedAttributeValue(int id, string value, out bool success)
        {
            using (mServerSession.ServerActiveObject.Lock())
                return mServerSession.GetFunctionWrapper().TryCatch(out success, new FuncO<bool, IResource>((out bool _success) => 
                    {
                        DusTrace3("GetChildResourceByUnconvertedAttributeValue()");
                        var node = mNode.GetChildResourceByAttributeValue(id, value, out _success, false);
                        return Create(mServer, mServerSession, node);
                    }));
        }

        public IResource GetChildResourceByPath(string path, out bool success)
        {
            using (mServerSession.ServerActiveObject.Lock())
                return mServerSession.GetFunctionWrapper().TryCatch(out success, new FuncO<bool, IResource>((out bool _success) =>
                    {
                        DusTrace3("GetChildResourceByPath()");
                        var node = mNode.GetChildResourceByPath(path, out _success);
                        return Create(mServer, mServerSession, node);
                    }));
        }

        /// <summary>
        /// Starts an iteration that continues with GetNextChildResource. Each step returns a new
        /// handle that increments its node's count.
        /// </summary>
        public IResource GetFirstChildResource(out bool success)
        {
            using (mServerSession.ServerActiveObject.Lock())
                return mServerSession.GetFunctionWrapper().TryCatch(out success, new FuncO<bool, IResource>((out bool _success) =>
                    {
                        DusTrace3("GetFirstChildResource()");
                        var node = mNode.GetFirstChildResource(out _success);
                        return Create(mServer, mServerSession, node);
                    }));
        }

        /// <summary>
        /// current has to be a handle of this class, because its private node is the position the
        /// next child is found from.
        /// </summary>
        public IResource GetNextChildResource(IResource current, out bool success)
        {
            using (mServerSession.ServerActiveObject.Lock())
                return mServerSession.GetFunctionWrapper().TryCatch(out success, new FuncO<bool, IResource>((out bool _success) => 
                    {
                        DusTrace3("GetNextChildResource()");
                        var clientSession = current as PersistResourceClientSession;
                        var resultNode = mNode.GetNextChildResource(clientSession.mNode, out _success);
                        return Create(mServer, mServerSession, resultNode);
                    }));
        }

        public IResource GetParentResource(out bool success)
        {
            using (mServerSession.ServerActiveObject.Lock())
                return mServerSession.GetFunctionWrapper().TryCatch(out success, new FuncO<bool, IResource>((out bool _success) =>
                    {
                        DusTrace3("GetParentResource()");
                        var node = mNode.GetParentResource(out _success);
                        return Create(mServer, mServerSession, node);
                    }));
        }

        /// <summary>
        /// The node fills the out list and its boolean result is returned. TryCatch's out overload
        /// carries the list back to the caller.
        /// </summary>
        public bool GetMultipleAttribute(List<int> ids, out List<AttributeItem> attrValues)
        {
            using (mServerSession.ServerActiveObject.Lock())
                return mServerSession.GetFunctionWrapper().TryCatch(out attrValues, new FuncO<List<AttributeItem>, bool>((out List<AttributeItem> _attrValues) =>
                    {
                        DusTrace3("GetMultipleAttribute()");
                        return mNode.GetMultipleAttribute(ids, out _attrValues);
                    }));
        }

        public bool GetMultipleAttributeByPath(List<string> paths, out List<AttributeItem> attrValues)
        {
            using (mServerSession.ServerActiveObject.Lock())
                return mServerSession.GetFunctionWrapper().TryCatch(out attrValues, new FuncO<List<AttributeItem>, bool>((out List<AttributeItem> _attrValues) =>
                    {
                        DusTrace3("GetMultipleAttributeByPath()");
                        return mNode.GetMultipleAttributeByPath(paths, out _attrValues);
                    }));
        }


        /// <summary>
        /// Passes true to the node's child count; this method offers no way to pass false.
        /// </summary>
        public int GetNofChildResources()
        {
            using (mServerSession.ServerActiveObject.Lock())
                return mServerSession.GetFunctionWrapper().TryCatch(() =>
                {
                    DusTrace3("GetNofChildResources()");
                    return mNode.GetNofChildResources(true);
                });
        }
        public int GetResourceId()
        {
            using (mServerSession.ServerActiveObject.Lock())
                return mServerSession.GetFunctionWrapper().TryCatch(() =>
                {
                    DusTrace3("GetResourceId()");
                    return mNode.GetResourceId();
                });
        }
        public string GetResourcePath()
        {
            using (mServerSession.ServerActiveObject.Lock())
            {
                return mServerSession.GetFunctionWrapper().TryCatch(() =>
                {
                    DusTrace3("GetResourcePath()");
                    return mNode.GetResourcePath();
                });
            }
        }

        /// <summary>
        /// Reads with the last flag false; GetStringAttributeSecret differs only by passing true. A
        /// failed read throws through DusAssert with the id shown as an Attributes value.
        /// </summary>
        public string GetStringAttribute(int id)
        {
            using (mServerSession.ServerActiveObject.Lock())
                return mServerSession.GetFunctionWrapper().TryCatch(() =>
                {
                    DusTrace3("GetStringAttribute()");

                    string value;
                    DusAssert<Attributes>(mNode.GetStringAttribute(id, out value, false), "GetStringAttribute()", id);
                    return value;
                });
        }
        public string GetStringAttributeSecret(int id)
        {
            using (mServerSession.ServerActiveObject.Lock())
                return mServerSession.GetFunctionWrapper().TryCatch(() =>
                {
                    DusTrace3("GetStringAttributeSecret()");

                    string value;
                    DusAssert<Attributes>(mNode.GetStringAttribute(id, out value, true), "GetStringAttributeSecret()", id);
                    return value;
                });
        }

        /// <summary>
        /// The stored string goes through Convert.ToInt32. For example "42" gives 42, a null string
        /// gives 0, and non-numeric text such as "abc" makes Convert throw a FormatException.
        /// </summary>
        public int GetIntAttribute(int id)
        {
            using (mServerSession.ServerActiveObject.Lock())
                return mServerSession.GetFunctionWrapper().TryCatch(() =>
                {
                    DusTrace3("GetIntAttribute()");

                    string value;
                    DusAssert<Attributes>(mNode.GetStringAttribute(id, out value, false), "GetIntAttribute()", id);               
                    return Convert.ToInt32(value);
                });
        }
        /// <summary>
        /// Only the exact string "1" gives true, matching what SetBooleanAttribute writes. Values
        /// such as "0", "true" or "01" all read as false.
        /// </summary>
        public bool GetBooleanAttribute(int id)
        {
            using (mServerSession.ServerActiveObject.Lock())
                return mServerSession.GetFunctionWrapper().TryCatch(() =>
                {
                    DusTrace3("GetBooleanAttribute()");

                    string value;
                    DusAssert<Attributes>(mNode.GetStringAttribute(id, out value, false), "GetBooleanAttribute()", id);
                    return value.Equals("1");
                });
        }
        /// <summary>
        /// Success comes from the node's return value, and the out value is returned in either
        /// case.
        /// </summary>
        public string GetStringAttributeByPath(string idPath, out bool success)
        {
            using (mServerSession.ServerActiveObject.Lock())
                return mServerSession.GetFunctionWrapper().TryCatch(out success, new FuncO<bool, string>((out bool _success) =>
                    {
                        DusTrace3("GetStringAttributeByPath()");

                        string value;
                        _success = mNode.GetStringAttributeByPath(idPath, out value);
                        return value;
                    }));
        }
        /// <summary>
        /// Direct pass-through to the node, with no conversion of the result.
        /// </summary>
        public bool HasAttribute(int id)
        {
            using (mServerSession.ServerActiveObject.Lock())
                return mServerSession.GetFunctionWrapper().TryCatch(() =>
                    {
                        DusTrace3("HasAttribute()");
                        return mNode.HasAttribute(id);
                    });
        }
        public bool HasChildResource(int id)
        {
            using (mServerSession.ServerActiveObject.Lock())
                return mServerSession.GetFunctionWrapper().TryCatch(() =>
                    {
                        DusTrace3("HasChildResource()");

                        return mNode.HasChildResource(id);
                    });
        }
        public bool HasParentResource()
        {
            using (mServerSession.ServerActiveObject.Lock())
                return mServerSession.GetFunctionWrapper().TryCatch(() =>
                {
                    DusTrace3("HasParentResource()");
                    return mNode.HasParentResource();
                });
        }

        /// <summary>
        /// Creates the child under this node and wraps the result in a new handle, whatever the
        /// success flag holds.
        /// </summary>
        public IResource CreateChildResource(int id, ResourceProperties properties, out bool success)
        {
            using (mServerSession.ServerActiveObject.Lock())
                return mServerSession.GetFunctionWrapper().TryCatch(out success, new FuncO<bool, IResource>((out bool _success) => 
                    {
                        DusTrace3("CreateChildResource()");
                        var node = mNode.CreateChildResource(id, properties, out _success);
                        return Create(mServer, mServerSession, node);
                    }));
        }

        /// <summary>
        /// Uses TryCatch's action overload, so no result or success flag reaches the caller.
        /// </summary>
        public void RemoveAllChildResources()
        {
            using (mServerSession.ServerActiveObject.Lock())
                mServerSession.GetFunctionWrapper().TryCatch(() =>
                    {
                        DusTrace3("RemoveAllChildResources()");
                        mNode.RemoveAllChildResources();
                    });
        }

        /// <summary>
        /// resourceToDelete has to be a handle of this class, because its node is what the parent
        /// node removes.
        /// </summary>
        public bool RemoveChildResource(IResource resourceToDelete)
        {
            using (mServerSession.ServerActiveObject.Lock())
                return mServerSession.GetFunctionWrapper().TryCatch(() =>
                    {
                        DusTrace3("RemoveChildResource()");

                        PersistResourceClientSession resourceObj = resourceToDelete as PersistResourceClientSession;
                        return mNode.RemoveChildResource(resourceObj.mNode);
                    });
        }
        public bool RemoveChildResourceByAttributeValue(int id, string value)
        {
            using (mServerSession.ServerActiveObject.Lock())
                return mServerSession.GetFunctionWrapper().TryCatch(() =>
                    {
                        DusTrace3("RemoveChildResourceByAttributeValue()");

                        return mNode.RemoveChildResourceByAttributeValue(id, value);
                    });
        }
        /// <summary>
        /// Both arguments have to be handles of this class. Their nodes are passed in order, the
        /// original first and the replacement second.
        /// </summary>
        public bool ReplaceChildResource(IResource orgResource, IResource newResource)
        {
            using (mServerSession.ServerActiveObject.Lock())
                return mServerSession.GetFunctionWrapper().TryCatch(() =>
                {
                    DusTrace3("ReplaceChildResource()");


                    PersistResourceClientSession orgResourceObj = orgResource as PersistResourceClientSession;
                    PersistResourceClientSession newResourceObj = newResource as PersistResourceClientSession;

                    return mNode.ReplaceChildResource(orgResourceObj.mNode, newResourceObj.mNode);
                });
        }

        /// <summary>
        /// Each item is written with SetAttributeValueOnly, not SetStringAttribute, so the flag
        /// combinations used by the single setters do not apply here.
        /// </summary>
        public bool SetMultipleAttribute(List<AttributeItem> items)
        {
            using (mServerSession.ServerActiveObject.Lock())
                return mServerSession.GetFunctionWrapper().TryCatch(() =>
                    {
                        DusTrace3("SetMultipleAttribute()");

                        // Every item is written; result is false if any item failed. An empty list
                        // returns true without writing anything. There is no rollback of items
                        // already written.
                        bool result = true;
                        foreach (var item in items)
                        {
                            // The node call comes first so that && cannot skip it after an earlier
                            // failure. Example: items [ok, fail, ok] give result true, then false,
                            // then false, and the third item is still written.
                            result = mNode.SetAttributeValueOnly(item) && result;
                        }
                        return result;
                    });
        }

        public bool SetMultipleAttributeByPath(List<AttributeItemByPath> items)
        {
            using (mServerSession.ServerActiveObject.Lock())
                return mServerSession.GetFunctionWrapper().TryCatch(() =>
                    {
                        // Unlike the DusTrace3 calls, Dus.Trace3 is called directly here, so this
                        // trace is actually written.
                        Dus.Trace3("SetMultipleAttributeByPath()");

                        // As in SetMultipleAttribute, any failed item makes the result false, and
                        // an empty list returns true.
                        bool result = true;
                        foreach (var item in items)
                        {
                            // The same call-first ordering keeps every item written after a
                            // failure.
                            result = mNode.SetAttributeValueOnly(item) && result;
                        }
                        return result;
                    });
        }

        /// <summary>
        /// The three flags are (false, true, false). Across the setters, the third is true only in
        /// DeprecatedSetIntAttribute, the fourth is false only in SetStringAttributeUnconverted,
        /// and the fifth is true only in SetStringAttributeSecret.
        /// </summary>
        public bool SetStringAttribute(int id, string value)
        {
            using (mServerSession.ServerActiveObject.Lock())
                return mServerSession.GetFunctionWrapper().TryCatch(() =>
                    {
                        DusTrace3("SetStringAttribute()");
                        return mNode.SetStringAttribute(id, value, false, true, false);
                    });
        }
        public bool SetStringAttributeSecret(int id, string value)
        {
            using (mServerSession.ServerActiveObject.Lock())
                return mServerSession.GetFunctionWrapper().TryCatch(() =>
                    {
                        DusTrace3("SetStringAttributeSecret()");
                        return mNode.SetStringAttribute(id, value, false, true, true);
                    });
        }

        /// <summary>
        /// The int is written as its string form, e.g. -5 becomes "-5", which GetIntAttribute turns
        /// back through Convert.ToInt32.
        /// </summary>
        public bool SetIntAttribute(int id, int value)
        {
            using (mServerSession.ServerActiveObject.Lock())
                return mServerSession.GetFunctionWrapper().TryCatch(() =>
                {
                    DusTrace3("SetIntAttribute()");

                    var stringValue = value.ToString();
                    return mNode.SetStringAttribute(id, stringValue, false, true, false);
                });
        }
        /// <summary>
        /// Writes "1" for true and "0" for false, the form GetBooleanAttribute compares against.
        /// </summary>
        public bool SetBooleanAttribute(int id, bool value)
        {
            using (mServerSession.ServerActiveObject.Lock())
                return mServerSession.GetFunctionWrapper().TryCatch(() =>
                {
                    DusTrace3("SetBooleanAttribute()");
                    return mNode.SetStringAttribute(id, value ? "1" : "0", false, true, false);
                });
        }
        /// <summary>
        /// Identical to SetIntAttribute except that the third flag passed to the node is true.
        /// </summary>
        public bool DeprecatedSetIntAttribute(int id, int value)
        {
            using (mServerSession.ServerActiveObject.Lock())
                return mServerSession.GetFunctionWrapper().TryCatch(() =>
                {
                    DusTrace3("DeprecatedSetIntAttribute()");

                    var stringValue = value.ToString();
                    return mNode.SetStringAttribute(id, stringValue, true, true, false);
                });
        }
           
        /// <summary>
        /// Registers this handle with the handler in the attribute event store. When the session
        /// has PendingUnregister set, nothing is registered.
        /// </summary>
        public void SubscribeAttributeChanged(INotifyAttribute notifyHandler)
        {
            using (mServerSession.ServerActiveObject.Lock())
            {
                if (mServerSession.PendingUnregister == false)
                {
                    mServerSession.GetFunctionWrapper().TryCatch(() =>
                    {
                        DusTrace3("SubscribeAttributeChanged()");

                        // A node with no notifiable attributes only produces a trace; registration
                        // still goes ahead, so a handler can be attached before such attributes
                        // exist.
                        if (!mNode.HasNotifyableAttributes())
                            Dus.Trace3(String.Format("Resource {0} doesn't contain notifiable attributes (yet), path:{1}", mNode.Name, mNode.Path));

                        mServer.AttributeEventStore.Add(this, notifyHandler);
                    });
                }
                else
                    notifyHandler = null;
            }
        }
        /// <summary>
        /// There is no PendingUnregister check, so unsubscribing still works while the session is
        /// being unregistered. The handler is removed by this handle, its node and the handler
        /// itself.
        /// </summary>
        public void UnsubscribeAttributeChanged(INotifyAttribute notifyHandler)
        {
            using (mServerSession.ServerActiveObject.Lock())
            {
                FunctionWrapper function = mServerSession.GetFunctionWrapper();
                // Written before TryCatch, so it appears even if the removal inside fails.
                Dus.Trace3(String.Format("Unsubscribing client : <{0}> from attribute notification of resource : {1}", mServerSession, mNode.Path));
                function.TryCatch(() =>
                {
                    mServer.AttributeEventStore.RemoveHandler(this, mNode, notifyHandler);
                    notifyHandler = null;  // clear deprecated handler
                });     // must be done to break circular reference DisposeUnmanaged<> Disposable<>
            }
        }
        /// <summary>
        /// The four resource subscribe methods differ only in the ResourceNotifyType passed to the
        /// store, and all of them skip registration while PendingUnregister is set.
        /// </summary>
        public void SubscribeResourceAdded(INotifyResource notifyHandler)
        {
            using (mServerSession.ServerActiveObject.Lock())
                if (mServerSession.PendingUnregister == false)
                {
                    mServerSession.GetFunctionWrapper().TryCatch(() => 
                    {
                        DusTrace3("SubscribeResourceAdded()");
                        mServer.ResourceEventStore.Add(this, ResourceNotifyType.ResourceAdded, notifyHandler);

                    });
                }
                else
                    notifyHandler = null;
        }
        /// <summary>
        /// Removes the ResourceAdded entry for this handle and node; the matching unsubscribe
        /// methods below differ only in notify type.
        /// </summary>
        public void UnsubscribeResourceAdded(INotifyResource notifyHandler)
        {
            using (mServerSession.ServerActiveObject.Lock())
                mServerSession.GetFunctionWrapper().TryCatch(() =>
                    {
                        Dus.Trace3(String.Format("Unsubscribing client : <{0}> from resource added notification : {1}", mServerSession, mNode.Path));
                        mServer.ResourceEventStore.RemoveHandler(this, mNode, ResourceNotifyType.ResourceAdded, notifyHandler);

                        notifyHandler = null;  // clear deprecated handler
                    });     // must be done to break circular reference DisposeUnmanaged<> Disposable<>
        }
        /// <summary>
        /// Registers for ResourceRemoved under the same PendingUnregister rule.
        /// </summary>
        public void SubscribeResourceRemoved(INotifyResource notifyHandler)
        {
            using (mServerSession.ServerActiveObject.Lock())
                if (mServerSession.PendingUnregister == false)
                {
                    mServerSession.GetFunctionWrapper().TryCatch(() =>
                        {
                            DusTrace3("SubscribeResourceRemoved()");
                            mServer.ResourceEventStore.Add(this, ResourceNotifyType.ResourceRemoved, notifyHandler);
                        });
                }
                else
                    notifyHandler = null;
        }
        /// <summary>
        /// Removal is keyed by handle, node, type and handler, so a handler registered for another
        /// notify type stays in place.
        /// </summary>
        public void UnsubscribeResourceRemoved(INotifyResource notifyHandler)
        {
            using (mServerSession.ServerActiveObject.Lock())
                mServerSession.GetFunctionWrapper().TryCatch(() =>
                    {
                        Dus.Trace3(String.Format("Unsubscribing client : <{0}> from resource removed notification : {1}", mServerSession, mNode.Path));
                        mServer.ResourceEventStore.RemoveHandler(this, mNode, ResourceNotifyType.ResourceRemoved, notifyHandler);
                        notifyHandler = null;  // clear deprecated handler
                    });     // must be done to break circular reference DisposeUnmanaged<> Disposable<>
        }
        /// <summary>
        /// Registers for ResourceReplaced under the same PendingUnregister rule.
        /// </summary>
        public void SubscribeResourceReplaced(INotifyResource notifyHandler)
        {
            using (mServerSession.ServerActiveObject.Lock())
                if (mServerSession.PendingUnregister == false)
                {
                    mServerSession.GetFunctionWrapper().TryCatch(() =>
                    {
                        DusTrace3("SubscribeResourceReplaced()");
                        mServer.ResourceEventStore.Add(this, ResourceNotifyType.ResourceReplaced
                            , notifyHandler);
                    });
                }
                else
                    notifyHandler = null;
        }
        /// <summary>
        /// Removes only the ResourceReplaced registration for this handle.
        /// </summary>
        public void UnsubscribeResourceReplaced(INotifyResource notifyHandler)
        {
            using (mServerSession.ServerActiveObject.Lock())
                mServerSession.GetFunctionWrapper().TryCatch(() =>
                    {
                        Dus.Trace3(String.Format("Unsubscribing client : <{0}> from resource replaced notification : {1}", mServerSession, mNode.Path));
                        mServer.ResourceEventStore.RemoveHandler(this, mNode, ResourceNotifyType.ResourceReplaced
                            , notifyHandler);
                        notifyHandler = null;  // clear deprecated handler
                    });     // must be done to break circular reference DisposeUnmanaged<> Disposable<>
        }
        /// <summary>
        /// Registers for ResourceUpdated, the type that TriggerResourceUpdatedNotification raises
        /// on the node.
        /// </summary>
        public void SubscribeResourceUpdated(INotifyResource notifyHandler)
        {
            using (mServerSession.ServerActiveObject.Lock())
                if (mServerSession.PendingUnregister == false)
                {
                    mServerSession.GetFunctionWrapper().TryCatch(() =>
                    {
                        DusTrace3("SubscribeResourceUpdated()");

                        mServer.ResourceEventStore.Add(this, ResourceNotifyType.ResourceUpdated
                            , notifyHandler);
                    });
                }
                else
                    notifyHandler = null;
        }
        /// <summary>
        /// Removes only the ResourceUpdated registration for this handle.
        /// </summary>
        public void UnsubscribeResourceUpdated(INotifyResource notifyHandler)
        {
            using (mServerSession.ServerActiveObject.Lock())
                mServerSession.GetFunctionWrapper().TryCatch(() =>
                    {
                        Dus.Trace3(String.Format("Unsubscribing client : <{0}> from resource updated notification : {1}", mServerSession, mNode.Path));
                        mServer.ResourceEventStore.RemoveHandler(this, mNode, ResourceNotifyType.ResourceUpdated
                            , notifyHandler);
                        notifyHandler = null;  // clear deprecated handler
                    });     // must be done to break circular reference DisposeUnmanaged<> Disposable<>
        }
        /// <summary>
        /// Asks the node to raise its resource updated notification, which reaches handlers
        /// registered through SubscribeResourceUpdated.
        /// </summary>
        public void TriggerResourceUpdatedNotification()
        {
            using (mServerSession.ServerActiveObject.Lock())
                mServerSession.GetFunctionWrapper().TryCatch(() =>
                    {
                        DusTrace3("TriggerResourceUpdatedNotification()");
                        mNode.TriggerResourceUpdatedNotification();
                    });
        }

        /// <summary>
        /// Returns the node's ObjectId, which is a different value from GetResourceId. No trace is
        /// emitted.
        /// </summary>
        public int GetUniqueIdentifier()
        {
            using (mServerSession.ServerActiveObject.Lock())
                return mServerSession.GetFunctionWrapper().TryCatch(() =>
                    {
                        return mNode.ObjectId;
                    });
        }
        
        /// <summary>
        /// Trigger PLM event
        /// </summary>
        public void DeprecatedForceAttributeChangedForEngineInformationOnly(int attrId)
        {
            using (mServerSession.ServerActiveObject.Lock())
                mServerSession.GetFunctionWrapper().TryCatch(() =>
                    {
                        DusTrace2("DeprecatedForceAttributeChangedForEngineInformationOnly()");

                        // A false result from the node throws a PersistException through
                        // DusAssert, with attrId shown as an Attributes value.
                        DusAssert<Attributes>(mNode.DeprecatedForceAttributeChanged(attrId), "DeprecatedForceAttributeChangedForEngineInformationOnly()", attrId);
                    });
        }
        /// <summary>
        /// The convert flag goes straight to the node. The returned list belongs to the node call
        /// and is not copied here.
        /// </summary>
        public List<AttributeItem> GetAllAttributes(bool convert)
        {
            using (mServerSession.ServerActiveObject.Lock())
                return mServerSession.GetFunctionWrapper().TryCatch(() =>
                    {
                        DusTrace2("GetAllAttributes()");

                        return mNode.GetAllAttributes(convert);
                    });
        }


        /// <summary>
        /// Builds one new handle per child node, each adding a count to its node. A node with no
        /// children yields an empty list.
        /// </summary>
        public List<IResource> GetAllChildResources()
        {
            using (mServerSession.ServerActiveObject.Lock())
                return mServerSession.GetFunctionWrapper().TryCatch(() =>
                {
                    DusTrace2("GetAllChildResources()");

                    var childResources = mNode.GetAllChildResources();
                    List<IResource> clientResourceList = new List<IResource>();

                    foreach (var node in childResources)
                        clientResourceList.Add(Create(mServer, mServerSession, node));
                    return clientResourceList;

                });
        }
        
        /// <summary>
        /// Goes through the node's dedicated unconverted read rather than GetStringAttribute, with
        /// success carried back through TryCatch's out overload.
        /// </summary>
        public string GetStringAttributeUnconverted(int id, out bool success)
        {
            using (mServerSession.ServerActiveObject.Lock())
                return mServerSession.GetFunctionWrapper().TryCatch(out success, new FuncO<bool, string>((out bool _success) =>
                    {
                        DusTrace2("GetStringAttributeUnconverted");

                        return mNode.GetStringAttributeUnconverted(id, out _success);
                    }));
        }
        public bool SetStringAttributeUnconverted(int id, string value)
        {
            using (mServerSession.ServerActiveObject.Lock())
                return mServerSession.GetFunctionWrapper().TryCatch(()=>
                    {
                        DusTrace2(" SetStringAttributeUnconverted()");

                        // Passes false as the fourth flag, the only setter that does so; the other
                        // two flags match SetStringAttribute.
                        return mNode.SetStringAttribute(id, value, false, false, false);
                    });
        }
        #region debug functions
        /// <summary>
        /// Always throws. Enum.ToObject maps id onto TEnum, and an id with no named member prints
        /// as its number in the message, e.g. an undefined 99 shows as "99".
        /// </summary>
        void DusFatal<TEnum>(string method, int id) where TEnum:struct
        {
            var idName = (TEnum)Enum.ToObject(typeof(TEnum), id);
            throw new PersistException(String.Format("Invalid {0} call from client :{1} path {2} :identifier {3} ", method, this.mServerSession.ClientName, mNode.Path, idName.ToString())); 
        }
        /// <summary>
        /// Throws only when condition is false; a true condition returns without side effects.
        /// </summary>
        void DusAssert<TEnum>(bool condition, string method, int id) where TEnum : struct
        {
            if (!condition)
                DusFatal<TEnum>(method, id);
        }

        /// <summary>
        /// Builds the trace text in the form "client &lt;session&gt; method: name resource: node
        /// path", using the session's ToString and the node's Path.
        /// </summary>
        string CreateMessage(string method)
        {
            return "client <" + mServerSession + "> method: " + method + " resource: " + mNode.Path;
        }
        /// <summary>
        /// Writes through Diagnostics.Trace2, so the DusTrace2 calls produce output, unlike the
        /// DusTrace3 calls.
        /// </summary>
        void DusTrace2(string method)
        {
            Diagnostics.Trace2(CreateMessage(method));
        }
        /// <summary>
        /// This body is empty, so DusTrace3 calls produce no output. Only DusTrace2 and the direct
        /// Dus.Trace3 calls write traces.
        /// </summary>
        void DusTrace3(string method, string message = "")
        {
        }
        #endregion
    }
}
