/*
 * Binds a named client to the persist server, giving it a process-unique id, a server and a client
 * active object, and a FunctionWrapper tagged with the session. Teardown starts in
 * UnregisteringSession, which flags the session and removes its handlers from both server event
 * stores. The two Schedule methods do that first and then queue a completion callback on the
 * client active object. FunctionWrapper runs delegates in try/catch and sends any exception to
 * Dus.Fatal.
 */
using Ixvera.ctlrsvc.Persist.Core;
using Ixvera.IFace.AO;
using Ixvera.Proglibs.Dus;
using Ixvera.ctlrsvc.Persist.Utility;
using System;
using System.Diagnostics;
using System.Threading;

namespace Ixvera.ctlrsvc.Persist
{
    public abstract class ServerSession : Disposable
    {
        /// <summary>
        /// A field initializer runs before either constructor body, so ToString already includes
        /// the id when FunctionWrapper is built.
        /// </summary>
        protected readonly int mSessionId = PersistSessionIdentifier.GetSessionToken();

        public String ClientName { get { return mClientName; } }
        public int SessionId { get { return mSessionId; } }
        public PersistServer Server { get { return mServer; } }
        public IActiveObject ServerActiveObject { get { return mServerActiveObject; } }
        public IActiveObject ClientActiveObject { get { return mClientActiveObject; } }
        /// <summary>
        /// Reads false whenever the server is stopping, even if unregistering has begun.
        /// </summary>
        public bool PendingUnregister { get { return mPendingUnregister && !mServer.IsStopping; } }

        protected readonly PersistServer mServer;
        protected readonly String mClientName;
        protected readonly IActiveObject mServerActiveObject;
        protected readonly IActiveObject mClientActiveObject;
        protected readonly FunctionWrapper mFunctionWrapper;
        protected bool mPendingUnregister;

        public ServerSession(PersistServer server, string clientName)
        {
            Dus.Assert(server != null, " persist server instance cannot be null");
            Dus.Trace2("creating server session for client: " + clientName);

            mClientName = clientName;
            mClientActiveObject = ActiveObjectFactory.CreateActiveObject();
            // Must come after mClientName is set, because FunctionWrapper copies ToString here:
            // client "alpha" with id 3 gives "alpha:3", but built earlier it would capture ":3".
            mFunctionWrapper = new FunctionWrapper(this);

            this.mServer = server;
            mServerActiveObject = server.ActiveObject;
        }

        public ServerSession(PersistServer server, IActiveObject activeObject, string clientName)
        {
            Dus.Assert(server != null, " persist server instance cannot be null");
            Dus.Trace2("creating server session for client: " + clientName);

            mClientName = clientName;
            mClientActiveObject = activeObject;
            mFunctionWrapper = new FunctionWrapper(this);

            this.mServer = server;
            // One active object fills both the client and the server role here.
            mServerActiveObject = activeObject;
        }

        public FunctionWrapper GetFunctionWrapper()
        {
            return mFunctionWrapper;
        }

        /// <summary> Called when a session is about to be unregistered. Removes all event handlers
        /// Any functions that need to use mClientActiveObject should be sceduled before this </summary>
        public void UnregisteringSession()
        {
            // Set before the handlers are removed, so PendingUnregister already reads true during
            // removal.
            mPendingUnregister = true;

            this.mServer.AttributeEventStore.RemoveHandlersFor(this);
            this.mServer.ResourceEventStore.RemoveHandlersFor(this);
        }

        public void ScheduleSessionStopping(Action<ServerSession> activeObjectQueueEmpty)
        {
            UnregisteringSession();

            // The callback is queued behind any work already scheduled on the client active
            // object.
            mClientActiveObject.Schedule(() =>
                {
                    activeObjectQueueEmpty(this);
                });
        }

        public void ScheduleSessionUnregistering(Action<ServerSession> activeObjectQueueEmpty, EventWaitHandle waitHandle)
        {
            UnregisteringSession();

            mClientActiveObject.Schedule(() =>
            {
                activeObjectQueueEmpty(this);
                // Set only after the callback returns, so a waiting thread resumes once teardown
                // is done; if the callback throws, this is never reached.
                waitHandle.Set();  
            });
        }

        public override void DisposeManaged()
        {
            Diagnostics.Trace2("# disposing session " + this);
        }

        public override string ToString()
        {
            return mClientName + ":" + mSessionId;
        }
    }

    public class FunctionWrapper
    {
        readonly string mSessionIdentifier;

        public FunctionWrapper(ServerSession session)
        {
            mSessionIdentifier = session.ToString();
        }

        private void DusExceptionMessage(Exception e)
        {
            StackTrace stackTrace = new StackTrace();
            // Frame 0 is this method and frame 1 the TryCatch overload, so frame 2 names the
            // caller of TryCatch.
            StackFrame sf = stackTrace.GetFrame(2);
            Dus.Fatal(String.Format("Method:<{0}> Session:<{1}> Message:<{2}>", sf.GetMethod().Name, mSessionIdentifier, e.Message));
        }

        public TResult TryCatch<TResult>(Func<TResult> func )
        {
            // If func throws and Dus.Fatal returns, the caller gets default(TResult), such as 0 or
            // null.
            TResult retVal = default(TResult);
            try
            {
                retVal = func();
            }
            catch (Exception e)
            {
                DusExceptionMessage(e);
            }
            return retVal;
        }

        public TResult TryCatch<SOut, TResult>(out SOut s, FuncO<SOut, TResult> func)
        {
            TResult retVal = default(TResult);
            // The out parameter needs a value on every path; because s is passed on to func, a
            // throw leaves whatever func wrote before failing.
            s = default(SOut);
            try
            {
                retVal = func(out s);
            }
            catch (Exception e)
            {
                DusExceptionMessage(e);
            }
            return retVal;
        }

        public void TryCatch(Action func)
        {
            try
            {
                func();
            }
            catch (Exception e)
            {
                DusExceptionMessage(e);
            }
        }
    }
}
