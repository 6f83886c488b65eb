/*
 * Hosts the persistence service. It picks a configuration file, hands out one session per client,
 * passes node-change notifications from the core into the resource and attribute event stores, and
 * drives shutdown. Client sessions live in a concurrent dictionary keyed by session id:
 * RegisterClient adds them and UnregisterClient removes and disposes them. Stop asks every
 * registered session to stop and counts the confirmations in OnSessionStopped. When that count
 * reaches zero, the stopped-phase handler is scheduled on the internal active object. Terminate
 * then asserts that every session and every event handler is gone before it unregisters the server
 * from PersistConnector.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Threading;
using Ixvera.ctlrsvc.Persist;
using Ixvera.ctlrsvc.Persist.Core;
using Ixvera.IFace.AO;
using Ixvera.IFace.Persisti;
using Ixvera.Proglibs.Dus;


namespace Ixvera
{
    namespace ctlrsvc
    {
        namespace Persist
        {
            public partial class PersistServer : IPersist, IPersistServer, IPersistCoreCallbacks
            {
                private const string ConfigFile = @"c:\ixvera\repro\bin\config.xml";
                /// <summary>
                /// The parameterless constructor prefers this file over ConfigFile whenever it
                /// exists on disk.
                /// </summary>
                private const string PersistFile = @"c:\ixvera\repro\bin\config.persist.xml";
                internal const string TempDirectory = @"c:\temp";

                private const int SchedulerPeriodMS = 2500;

                /// <summary>
                /// Open client sessions keyed by SessionId. RegisterClient fills it,
                /// UnregisterClient empties it one entry at a time, and Stop reads its count to
                /// know how many confirmations to wait for.
                /// </summary>
                private readonly ConcurrentDictionary<int, ServerSession> mServerSessions;
                private readonly string mConfigXmlPath;
                private readonly IPersistCore mCore;
                /// <summary>
                /// Its active object supplies the lock taken by RegisterClient, Stop,
                /// OnSessionStopped and Terminate, and by every client session call. The final save
                /// and the stopped-phase callback also run through it.
                /// </summary>
                private readonly InternalServerSession mServerInternalSession;
                private readonly ResourceEventStore mResourceEventStore;
                private readonly AttributeEventStore mAttributeEventStore;
                private readonly PersistScheduler mScheduler;

                /// <summary>
                /// These fields are static, so every PersistServer in the process shares one
                /// instance of each wrapper.
                /// </summary>
                private static readonly ResourceAdaptorWrapper mResourceAdaptor = new ResourceAdaptorWrapper();
                private static readonly AttributeAdaptorWrapper mAttributeAdaptor = new AttributeAdaptorWrapper();
                private static readonly TypeAdaptorsWrapper mTypeAdaptors = new TypeAdaptorsWrapper();
                /// <summary>
                /// Stop sets this to the session count, and each OnSessionStopped call lowers it by
                /// one. Reaching zero ends the stopping phase.
                /// </summary>
                private int mClientRefStoppingCounter;
                private bool mStopping;

                public IPersistCore Core
                {
                    get
                    {
                        return mCore;
                    }
                }

                public IActiveObject ActiveObject
                {
                    get
                    {
                        return mServerInternalSession.ServerActiveObject;
                    }
                }

                public ResourceEventStore ResourceEventStore
                {
                    get
                    {
                        return mResourceEventStore;
                    }
                }

                public AttributeEventStore AttributeEventStore
                {
                    get
                    {
                        return mAttributeEventStore;
                    }
                }

                public ServerSession ServerSession
                {
                    get
                    {
                        return mServerInternalSession;
                    }
                }

                public bool IsStopping
                {
                    get
                    {
                        return mStopping;
                    }
                }

                /// <summary>
                /// Must be assigned before Register, which asserts it. It is raised once all
                /// sessions have reported stopped.
                /// </summary>
                public event ServerStoppedFaseCompletedEvent ServerStoppedFaseCompletedHandler;

                /// <summary>
                /// Example: when config.persist.xml exists it is loaded; otherwise the chain falls
                /// back to config.xml.
                /// </summary>
                public PersistServer()
                    : this(File.Exists(PersistFile) ? PersistFile : ConfigFile)
                {
                }

                /// <summary>
                /// When a client disconnects, the client connection is terminated but the session still exists.
                /// This means that events are fired every time, try to callback a description when a node is changed.
                /// But the client (the description side) is gone. 
                /// Comparable with garbage collection in .NET. Here it is done when the session is destroyed
                /// </summary>
                /// <param name="clientSession">the session (framework) for the closed client description</param>
                public void UnregisterClient(IServerSession clientSession)
                {
                    Dus.Assert(clientSession != null, "server session cannot be null.");
                    Dus.Trace2("--> Unregister client(): " + clientSession);
                    var session = clientSession as ServerSession;

                    Dus.Trace2("# Removing session " + clientSession);
                    // TryRemove writes the removed instance back into session, so the Dispose
                    // below acts on the dictionary's own entry.
                    Dus.Assert(mServerSessions.TryRemove(session.SessionId, out session), "cannot remove server session:" + session);
                    session.Dispose();
                    Dus.Trace2("# Removed session " + session);

                    Dus.Trace2("<-- Unregister client: " + session);
                }

                public void DisplayRemaining()
                {
                    Dus.Trace2("--> DisplayRemaining()");
                    foreach (var session in mServerSessions)
                    {
                        Dus.Trace2("# remaining alive session: " + session);
                    }

                    Dus.Trace2("# session count: " + mServerSessions.Count);
                    Dus.Trace2("<-- DisplayRemaining()");
                }

                /// <summary>
                /// Creation and insertion both happen under the internal active object's lock, the
                /// same lock Stop takes to snapshot the session count.
                /// </summary>
                public IServerSession RegisterClient(string clientName)
                {
                    using (mServerInternalSession.ServerActiveObject.Lock())
                    {
                        Dus.Trace2("Register server client: " + clientName);
                        var serverSession = new PersistServerSession(this, clientName);
                        // TryAdd returns false only when the id is already present. A duplicate
                        // SessionId therefore becomes a PersistException instead of replacing the
                        // existing session.
                        var sessionIsAdded = mServerSessions.TryAdd(serverSession.SessionId, serverSession);

                        if (!sessionIsAdded)
                        {
                            throw new Utility.PersistException("unable to add server session for client: " + clientName);
                        }

                        return serverSession;
                    }
                }

                /// <summary>
                /// This core callback is forwarded unchanged; the server itself keeps no per-node
                /// state for it.
                /// </summary>
                public void ResourceChanged(IPersistDomNode node, ResourceCoreNotifyType resourceNotifyType, IPersistDomNode resourceChanged)
                {
                    mResourceEventStore.ResourceChanged(node, resourceNotifyType, resourceChanged);
                }

                public void AttributeChanged(IPersistDomNode persistDomNode, IPersistDomNode parentResource, string strval, int intval, bool isIntegerKind, bool deprecated)
                {
                    mAttributeEventStore.AttributeChanged(persistDomNode, parentResource, strval, intval, isIntegerKind, deprecated);
                }

                /// <summary>
                /// Called for a node going away. Both stores deactivate any handlers bound to that
                /// node, attribute store first.
                /// </summary>
                public void NodeCleanup(IPersistDomNode persistDomNode)
                {
                    mAttributeEventStore.DeactivateHandlersFor(persistDomNode);
                    mResourceEventStore.DeactivateHandlersFor(persistDomNode);
                }

                public void Init()
                {
                    Dus.Trace2("");
                }

                /// <summary>
                /// register the persist server
                /// </summary>
                public void Register()
                {
                    // Checked here because OnSessionStopped later invokes the handler without a
                    // null check.
                    Dus.Assert(ServerStoppedFaseCompletedHandler != null, " Server stopped fase completed handler cannot be null");
                    PersistConnector.RegisterServer(this);
                }

                public void Prepare()
                {
                    Dus.Trace2("");
                }

                public void RecoverInternal()
                {
                    Dus.Trace2("");
                }

                public void Start()
                {
                    Dus.Trace2("");
                    // Only the scheduler does work at start; Init, Prepare and RecoverInternal
                    // just trace.
                    mScheduler.Start();
                }

                public void Stop()
                {
                    using (mServerInternalSession.ServerActiveObject.Lock())
                    {
                        Dus.Trace2("--> Stop()");
                        mStopping = true;
                        // The count is snapshotted under the lock, and each session is then asked
                        // to stop with OnSessionStopped as its completion callback. Example: with
                        // three sessions the counter starts at 3, and the third callback brings it
                        // to 0.
                        mClientRefStoppingCounter = mServerSessions.Count;
                        // Traces the attribute handlers still registered before sessions begin
                        // stopping. OnSessionStopped repeats this once the count reaches zero.
                        mAttributeEventStore.DisplayRemaining();
                        foreach (var session in mServerSessions.Values)
                        {
                            session.ScheduleSessionStopping(OnSessionStopped);
                        }

                        Dus.Trace2("<-- Stop()");
                    }
                }

                private void OnSessionStopped(ServerSession session)
                {
                    using (mServerInternalSession.ServerActiveObject.Lock())
                    {
                        Dus.Trace2("--> OnSessionStopped: " + session);
                        mClientRefStoppingCounter--;
                        if (mClientRefStoppingCounter == 0)
                        {
                            Dus.Trace2("# Initiating stop confirmed");
                            mAttributeEventStore.DisplayRemaining();
                            // The handler is invoked through Schedule on the internal active
                            // object rather than directly inside this locked block.
                            mServerInternalSession.ServerActiveObject.Schedule(() => ServerStoppedFaseCompletedHandler());
                        }
                        else
                        {
                            Dus.Trace2("# Number of clients left:" + mClientRefStoppingCounter);
                        }
                    }

                    // Runs outside the lock, so a save is requested after every stopped session,
                    // not only the last one.
                    mScheduler.ScheduleSave();
                    Dus.Trace2("<-- OnSessionStopped complete: " + session);
                }

                public void InfraStop()
                {
                    // The scheduler is stopped before the final SaveOnTerminate, which is given
                    // the internal active object.
                    mScheduler.Stop();

                    Dus.Trace2("# Last saving of configuration file");
                    mCore.SaveOnTerminate(mServerInternalSession.ServerActiveObject);
                    Dus.Trace2("<-- Terminated persist server");
                }

                public void Disconnect()
                {
                    Dus.Trace2("--> Disconnecting()");

                    DisplayRemaining();
                }

                public void Terminate()
                {
                    using (mServerInternalSession.ServerActiveObject.Lock())
                    {
                        Dus.Trace2("--> Terminate persist server()");

                        DisplayRemaining();
                        // These assertions require that every session has already been removed
                        // through UnregisterClient and every event handler deactivated. Terminate
                        // does no cleanup itself; it only checks and then unregisters the server.
                        Dus.Assert(mAttributeEventStore.Total == 0, "OnTerminate:attribute changed handlers still remaining and are not disposed.");
                        Dus.Assert(mResourceEventStore.Total == 0, "OnTerminate:resource event handler still remaining and are not disposed");
                        Dus.Assert(mServerSessions.Count == 0, "OnTerminate:client session still remaining and are not disposed.");
                        Dus.Trace2("--> Unregister server()");
                        PersistConnector.UnregisterServer();
                        Dus.Trace2("<-- Unregister server()");
                    }
                }

                public void Dispose()
                {
                    Dus.Trace2("Dispose persist server...");
                }

                /// <summary>
                /// The server's own session, built on a freshly created active object and labelled
                /// with a fixed client name. Its lock serialises server-wide operations and client
                /// session calls alike.
                /// </summary>
                private class InternalServerSession : ServerSession
                {
                    public InternalServerSession(PersistServer server)
                        : base(server, ActiveObjectFactory.CreateActiveObject(), "Internal Persist Server")
                    {
                    }
                }
            }
        }
    }
}
