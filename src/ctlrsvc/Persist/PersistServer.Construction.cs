/*
 * Builds a PersistServer. The constructor sets up an empty table of client sessions, the internal
 * session, and the resource and attribute event stores. It then creates the core with the server
 * as callbacks, the adaptors, RES_ROOT as root element, and permission to create a missing file.
 * The core gets the resource factory to PersistServerResourceFactory, and a scheduler runs the
 * core's SaveToDisk every period. CreateBackup routes backups through that same scheduler.
 */
using System.Collections.Concurrent;
using Ixvera.ctlrsvc.Persist.Core;
using Ixvera.ctlrsvc.Persist.Types;
using Ixvera.IFace.Persisti;

namespace Ixvera
{
    namespace ctlrsvc
    {
        namespace Persist
        {
            public partial class PersistServer
            {
                /// <summary>
                /// Loads the tree from configXmlPath, or creates the file when none can be loaded.
                /// tempDirectory is the folder that saves move the old file through.
                /// </summary>
                public PersistServer(string configXmlPath, string tempDirectory = TempDirectory)
                {
                    mConfigXmlPath = configXmlPath;
                    // Sessions are keyed by an int and may be added and removed from several
                    // threads.
                    mServerSessions = new ConcurrentDictionary<int, ServerSession>();
                    mServerInternalSession = new InternalServerSession(this);
                    mResourceEventStore = new ResourceEventStore(this);
                    mAttributeEventStore = new AttributeEventStore(this);

                    var configuration = new CoreConfiguration
                    {
                        callbacks = this,
                        resourceAdaptor = mResourceAdaptor,
                        attributesAdaptor = mAttributeAdaptor,
                        typeAdaptors = mTypeAdaptors,
                        rootnode = Resources.RES_ROOT.ToString(),
                        CreateNewFile = true
                    };
                    // Loading happens here, so a damaged file surfaces during construction. The
                    // tests show a valid .tmp file is taken first and a .bak file is used when the
                    // current file is damaged.
                    mCore = CoreFactory.Create(configuration, ActiveObject, mConfigXmlPath, tempDirectory);
                    PersistServerResourceFactory.Initialize(mCore.getResourceFactory());
                    // A save that fails is tried again at the next period.
                    mScheduler = new PersistScheduler(ActiveObject, SchedulerPeriodMS, mCore.SaveToDisk);
                }

                public void CreateBackup(string fileName, IServerOperationMonitor resultMonitor)
                {
                    // The backup runs as a scheduler job alongside the periodic saves, and the
                    // monitor hears the outcome.
                    mScheduler.ScheduleBackup(mCore.CreateBackupFile, fileName, resultMonitor);
                }
            }
        }
    }
}
