// Stand-in for the maker's Ixvera.IFace.AO library (active objects), which is not available
// here. An active object runs scheduled actions one at a time, in order, on its own worker
// thread, and offers a re-entrant lock that excludes other threads.
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace Ixvera.IFace.AO
{
    public interface IActiveLock : IDisposable
    {
    }

    public interface IActiveObject
    {
        IActiveLock Lock();
        void Schedule(Action action);
    }

    public static class ActiveObjectFactory
    {
        public static IActiveObject CreateActiveObject()
        {
            return new ActiveObject();
        }
    }

    internal sealed class ActiveObject : IActiveObject
    {
        private readonly object mLock = new object();
        private readonly BlockingCollection<Action> mQueue = new BlockingCollection<Action>();

        public ActiveObject()
        {
            new Thread(Run) { IsBackground = true, Name = "ActiveObject" }.Start();
        }

        public IActiveLock Lock()
        {
            Monitor.Enter(mLock);
            return new ActiveLock(mLock);
        }

        public void Schedule(Action action)
        {
            mQueue.Add(action);
        }

        private void Run()
        {
            foreach (var action in mQueue.GetConsumingEnumerable())
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    // A failed action must not end the worker; later actions still run.
                    Console.Error.WriteLine("[1] Active object action failed: " + e);
                }
            }
        }

        private sealed class ActiveLock : IActiveLock
        {
            private object mLock;

            public ActiveLock(object lockObject)
            {
                mLock = lockObject;
            }

            public void Dispose()
            {
                // Released once, even if disposed twice.
                var lockObject = Interlocked.Exchange(ref mLock, null);
                if (lockObject != null)
                    Monitor.Exit(lockObject);
            }
        }
    }
}
