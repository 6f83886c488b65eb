/*
 * Gives each connected client its view of the persistence core. Every query and update takes the
 * server's active-object lock, runs inside a TryCatch wrapper and returns nodes wrapped by
 * PersistResourceClientSession. Path lookups go through GetNodeByComplexQuery and report failure
 * through a success flag. UnregisterClient is the client-side shutdown: it schedules its own
 * unregistration under the lock, then blocks on an event until that work signals completion. The
 * scheduled callback, OnSessionUnregister, has the server remove and dispose the session.
 */
using System.Threading;
using Ixvera.ctlrsvc.Persist.Core;
using Ixvera.ctlrsvc.Persist.Utility;
using Ixvera.IFace.AO;
using Ixvera.IFace.Persisti;

namespace Ixvera
{
    namespace ctlrsvc
    {
        namespace Persist
        {
            /// <summary>
            /// The framework for the client (from the description side)
            /// </summary>
            public sealed class PersistServerSession : ServerSession, IServerSession
            {
                public PersistServerSession(PersistServer server, string clientName)
                    : base(server, clientName)
                {
                    // nothing special to do
                }

                /// <summary>
                /// unregistering a client, used form the client side and 
                /// done when a client is stopped
                /// </summary>
                public void UnregisterClient()
                {
                    // Starts unsignaled and is handed to ScheduleSessionUnregistering. It is
                    // waited on below, so this call returns only after the event is signaled.
                    using (var disposingBusy = new ManualResetEvent(false))
                    {
                        using (mServer.ActiveObject.Lock())
                        {
                            mServer.ServerSession.GetFunctionWrapper().TryCatch(
                                () =>
                                {
                                    Diagnostics.Trace2("--> Unregistering initiated session: " + this);

                                    // OnSessionUnregister is passed as the callback, and it takes
                                    // the same server lock held here.
                                    ScheduleSessionUnregistering(OnSessionUnregister, disposingBusy);

                                    Diagnostics.Trace2("<-- Unregistering initiated session: " + this);
                                });
                        }

                        Diagnostics.Trace2("--> waiting for unregistering completion for session: " + this);
                        // The wait sits outside the lock block, so OnSessionUnregister, which
                        // needs that lock, can acquire it while this thread blocks.
                        disposingBusy.WaitOne();
                        Diagnostics.Trace2("<-- unregistering completed for session: " + this);
                    }

                    // Traces the sessions still registered once the wait has returned.
                    mServer.DisplayRemaining();
                }

                private void OnSessionUnregister(ServerSession session)
                {
                    using (mServer.ActiveObject.Lock())
                    {
                        Diagnostics.Trace2("--> OnSessionUnregister: " + this);

                        GetFunctionWrapper().TryCatch(() =>
                        {
                            // The server removes the session handed to this callback from its
                            // dictionary and disposes it.
                            mServer.UnregisterClient(session as PersistServerSession);
                        });

                        Diagnostics.Trace2("<-- OnSessionUnregister complete: " + this);
                    }
                }

                public IResource GetRoot()
                {
                    using (mServer.ActiveObject.Lock())
                    {
                        return GetFunctionWrapper().TryCatch(
                            () =>
                            {
                                Diagnostics.Trace3("GetRoot() session:" + mSessionId);
                                // The raw root node from the core is wrapped for this session
                                // before being returned to the client.
                                return PersistResourceClientSession.Create(mServer, this, mServer.Core.getRoot());
                            });
                    }
                }

                public IResource GetResourceByPath(string resourcePath, out bool success)
                {
                    using (mServer.ActiveObject.Lock())
                    {
                        // The lambda's out value becomes the caller's success flag through
                        // TryCatch.
                        return GetFunctionWrapper().TryCatch(out success, (out bool _success) =>
                        {
                            IPersistDomNode node = Server.Core.GetNodeByComplexQuery(resourcePath, out _success);
                            // A wrapper is built even when the query failed, so callers must check
                            // success.
                            return PersistResourceClientSession.Create(mServer, this, node);
                        });
                    }
                }

                public IResource CreateResource(int id, ResourceProperties properties, out bool success)
                {
                    using (mServer.ActiveObject.Lock())
                    {
                        return GetFunctionWrapper().TryCatch(out success, (out bool _success) =>
                        {
                            // The server only return invalid objects when there is nothing to be return
                            var node = mServer.Core.CreateResource(id, properties, out _success);
                            return PersistResourceClientSession.Create(mServer, this, node);
                        });
                    }
                }

                public IResource GetResourceByUniqueIdentifier(int id, out bool success)
                {
                    using (mServer.ActiveObject.Lock())
                    {
                        return GetFunctionWrapper().TryCatch(out success, (out bool _success) =>
                        {
                            // Defaults are pessimistic: the invalid instance and false, until both
                            // checks below pass.
                            _success = false;
                            var node = InvalidPersistDomNode.InvalidInstance;
                            if (mServer.Core.Exists(id))
                            {
                                node = mServer.Core[id];
                                // Example: an id that exists but names a non-resource node returns
                                // that node wrapped with success false. An unknown id returns the
                                // invalid instance wrapped.
                                if (node.IsResource)
                                {
                                    _success = true;
                                }
                            }

                            return PersistResourceClientSession.Create(mServer, this, node);
                        });
                    }
                }

                public string GetStringAttributeByPath(string idPath, out bool success)
                {
                    using (mServer.ActiveObject.Lock())
                    {
                        return GetFunctionWrapper().TryCatch(out success, (out bool _success) =>
                        {
                            _success = false;
                            var str = string.Empty;

                            var node = Server.Core.GetNodeByComplexQuery(idPath, out _success);
                            if (_success)
                            {
                                // Passing true asks for the converted value; the Unconverted
                                // variant passes false. If the lookup fails, the result stays the
                                // empty string.
                                str = node.GetAttributeValue(true);
                            }

                            Diagnostics.Trace3("GetStringAttributeByPath: " + idPath + " value: " + str + " success: " + _success);
                            return str;
                        });
                    }
                }

                public bool SetStringAttributeByPath(string idPath, string attrValue)
                {
                    using (mServer.ActiveObject.Lock())
                    {
                        return GetFunctionWrapper().TryCatch(() =>
                        {
                            // Here success is a local, and the method returns the combined
                            // outcome: false if the path does not resolve or if SetAttributeValue
                            // rejects the value.
                            var success = false;

                            var node = Server.Core.GetNodeByComplexQuery(idPath, out success);
                            if (success)
                            {
                                // The second argument is true here, matching
                                // GetStringAttributeByPath; the Unconverted setter passes false.
                                success = node.SetAttributeValue(attrValue, true, false);
                            }

                            Diagnostics.Trace3("SetStringAttributeByPath: " + idPath + " value: " + attrValue + " success: " + success);
                            return success;
                        });
                    }
                }

                public string GetStringAttributeByPathUnconverted(string idPath, out bool success)
                {
                    using (mServer.ActiveObject.Lock())
                    {
                        return GetFunctionWrapper().TryCatch(out success, (out bool _success) =>
                        {
                            // Unlike the converted getter, _success is not preset here;
                            // GetNodeByComplexQuery assigns it.
                            var str = string.Empty;

                            var node = Server.Core.GetNodeByComplexQuery(idPath, out _success);
                            if (_success)
                            {
                                str = node.GetAttributeValue(false);
                            }
                            Diagnostics.Trace3("GetStringAttributeByPathUnconverted(): " + idPath + " value: " + str + " success: " + _success);
                            return str;
                        });
                    }
                }

                public bool SetStringAttributeByPathUnconverted(string idPath, string attrValue)
                {
                    using (mServer.ActiveObject.Lock())
                    {
                        return GetFunctionWrapper().TryCatch(() =>
                        {
                            var success = false;

                            var node = Server.Core.GetNodeByComplexQuery(idPath, out success);
                            if (success)
                            {
                                success = node.SetAttributeValue(attrValue, false, false);
                            }

                            Diagnostics.Trace3("SetStringAttributeByPathUnconverted(): " + idPath + " value: " + attrValue + " success: " + success);
                            return success;
                        });
                    }
                }

                public void CreateBackupFile(string filename, IServerOperationMonitor resultMonitor)
                {
                    // Unlike the other members, this takes neither the server lock nor the
                    // TryCatch wrapper; the call goes straight to the server.
                    Server.CreateBackup(filename, resultMonitor);
                }

                #region private methods

                /// <summary>
                /// Builds a text tagging this client session and the method name; message defaults
                /// to empty.
                /// </summary>
                private string CreateMessage(string method, string message = "")
                {
                    return "client <" + this + "> method: " + method + " message: " + message;
                }

                #endregion private methods
            }
        }
    }
}
