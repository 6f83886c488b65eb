/*
 * Hosts one persistence server per test in a throwaway temp folder and records what a client is
 * notified of. ServerHost can write a config file into that folder, then Start runs the server
 * through its lifecycle calls and opens a client session and root. Shutdown runs them in reverse,
 * and Dispose removes the folder. Recorder turns each notification into a string in arrival order,
 * and Next waits for the next one.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using Ixvera.ctlrsvc.Persist;
using Ixvera.IFace.Persisti;
using Xunit;

// The core keeps its store in a static field and PersistConnector holds one server, so the
// tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ixvera.Persist.Tests
{
    /// <summary>
    /// Plays the hosting service for one test: a temporary folder, the server's lifecycle and
    /// one client session.
    /// </summary>
    internal sealed class ServerHost : IDisposable
    {
        /// <summary>
        /// Sample config with two media entries, a job list marked DynamicList, and an account
        /// whose attributes carry the ReadOnly, Secret and Transient markers.
        /// </summary>
        public const string Sample = @"<RES_ROOT>
  <RES_MEDIA>
    <ATTR_NAME>plain</ATTR_NAME>
    <ATTR_MEDIA_WEIGHT>80</ATTR_MEDIA_WEIGHT>
    <ATTR_MEDIA_PREPRINTED>REM_FALSE</ATTR_MEDIA_PREPRINTED>
  </RES_MEDIA>
  <RES_MEDIA>
    <ATTR_NAME>letter</ATTR_NAME>
    <ATTR_MEDIA_WEIGHT>120</ATTR_MEDIA_WEIGHT>
    <ATTR_MEDIA_PREPRINTED>REM_TRUE</ATTR_MEDIA_PREPRINTED>
  </RES_MEDIA>
  <RES_JOB_LIST DynamicList=""true"">
    <RES_JOB>
      <ATTR_INDEX Notification=""true"">1</ATTR_INDEX>
      <ATTR_WAIT_REASON>WAIT_REASON_UNKNOWN</ATTR_WAIT_REASON>
    </RES_JOB>
  </RES_JOB_LIST>
  <RES_ACCOUNT>
    <ATTR_ACCOUNT_USER ReadOnly=""true"">admin</ATTR_ACCOUNT_USER>
    <ATTR_ACCOUNT_PASSWORD Secret=""true"">pw</ATTR_ACCOUNT_PASSWORD>
    <ATTR_ACCOUNT_DOMAIN Transient=""true"" />
  </RES_ACCOUNT>
</RES_ROOT>";

        public static readonly ResourceProperties Defaults =
            new ResourceProperties { Access = AccessType.READ_WRITE, Backup = BackupType.NOT_DEFINED };

        /// <summary>
        /// Set by the server's stopped-phase handler so Shutdown can wait for it, and reset
        /// afterwards so a Restart waits again.
        /// </summary>
        private readonly ManualResetEvent mStopped = new ManualResetEvent(false);

        /// <summary>
        /// The Guid gives each host its own folder, so no test reads another's files.
        /// </summary>
        public string Folder { get; } = Path.Combine(Path.GetTempPath(), "persist-test-" + Guid.NewGuid().ToString("N"));
        public string ConfigPath { get { return Path.Combine(Folder, "config.xml"); } }
        public IPersist Server { get; private set; }
        public IServerSession Session { get; private set; }
        public IResource Root { get; private set; }

        /// <summary>
        /// With a null config no config.xml is written, so the server starts without one.
        /// </summary>
        public ServerHost(string config = null)
        {
            Directory.CreateDirectory(Folder);
            if (config != null)
                File.WriteAllText(ConfigPath, config);
        }

        /// <summary>
        /// Init, Register, Prepare and Start run in this order. The session comes from the static
        /// PersistConnector.Server, which holds only the server started last.
        /// </summary>
        public ServerHost Start(string tempFolder = null)
        {
            Server = new PersistServer(ConfigPath, tempFolder ?? Folder);
            Server.ServerStoppedFaseCompletedHandler += () => mStopped.Set();
            Server.Init();
            Server.Register();
            Server.Prepare();
            Server.Start();
            Session = PersistConnector.Server.RegisterClient("test");
            Root = Session.GetRoot();
            return this;
        }

        /// <summary>
        /// Stop, the stopped-phase handler, the client's release, InfraStop and Terminate.
        /// </summary>
        public void Shutdown()
        {
            Server.Stop();
            // Waits at most 10000 ms and fails the test if the handler never ran.
            Assert.True(mStopped.WaitOne(10000), "stopped-phase handler not run");
            // The root is released before the client unregisters, and both happen before InfraStop
            // and Terminate.
            Root.Dispose();
            Session.UnregisterClient();
            Server.InfraStop();
            Server.Terminate();
            // A null Server lets Dispose skip a second Shutdown.
            Server = null;
            mStopped.Reset();
        }

        public void Restart()
        {
            Shutdown();
            Start();
        }

        /// <summary>
        /// Waits up to ten seconds for the condition, e.g. for a periodic save.
        /// </summary>
        public static void WaitUntil(Func<bool> condition)
        {
            // 100 tries at 100 ms each is ten seconds. On timeout it returns without failing, so
            // the caller must assert the condition itself.
            for (var i = 0; i < 100 && !condition(); i++)
                Thread.Sleep(100);
        }

        public string SavedText()
        {
            return File.ReadAllText(ConfigPath);
        }

        public void Dispose()
        {
            try
            {
                if (Server != null)
                    Shutdown();
            }
            finally
            {
                // Runs in finally, so the folder is deleted even when Shutdown throws or its
                // assertion fails.
                Directory.Delete(Folder, true);
            }
        }
    }

    /// <summary>
    /// Records the notifications a client receives, in order.
    /// </summary>
    internal sealed class Recorder : INotifyAttribute, INotifyResource, IServerOperationMonitor
    {
        /// <summary>
        /// Keeps notifications in arrival order and lets Next block until another thread adds one.
        /// </summary>
        private readonly BlockingCollection<string> mEvents = new BlockingCollection<string>();

        public int Count { get { return mEvents.Count; } }

        public void AttributeChanged(int resourceId, int attributeId, string value, int intValue, bool isIntegerKind, bool deprecated)
        {
            // For example, resource 3, attribute 7, value "80", int 80 and integer kind give
            // "attribute 3 7 80 80 True".
            mEvents.Add(string.Format("attribute {0} {1} {2} {3} {4}", resourceId, attributeId, value, intValue, isIntegerKind));
        }

        public void ResourceChanged(ResourceNotifyType notifyType, int resourceId, int changedResourceId)
        {
            mEvents.Add(string.Format("{0} {1} {2}", notifyType, resourceId, changedResourceId));
        }

        public void BackupCreated(bool success)
        {
            mEvents.Add("backup " + success);
        }

        public string Next()
        {
            string next;
            // Takes the oldest entry, waiting up to ten seconds, and fails the test if none
            // arrives.
            Assert.True(mEvents.TryTake(out next, 10000), "no notification received");
            return next;
        }
    }
}
