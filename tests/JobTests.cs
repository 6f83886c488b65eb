/*
 * These tests cover the persist server's jobs end to end through ServerHost, which prepares a
 * folder and config file, starts the server, and exposes its session, root, saved text, restart
 * and shutdown. The jobs covered are startup on a new folder, the hand-driven lifecycle, client
 * sessions, navigation, typed attributes, structural changes, notifications, periodic saving with
 * retry, recovery from damaged files, backups and normalization of invalid values. Tests built on
 * ServerHost.Sample depend on that tree: four root children, including a media named "plain"
 * before a preprinted media named "letter" with weight 120, and a job list holding one job.
 */
using System.IO;
using System.Threading;
using Ixvera.ctlrsvc.Persist.Types;
using Ixvera.IFace.Persisti;
using Ixvera.Proglibs.Dus;
using Xunit;

namespace Ixvera.Persist.Tests
{
    /// <summary>
    /// One test for each job of the persist server.
    /// </summary>
    public class JobTests
    {
        [Fact]
        public void NewFolder_ServesItsRoot()
        {
            // Without content the folder has no usable file, so the server creates a new one
            // holding only the root.
            using (var host = new ServerHost().Start())
            {
                Assert.Equal((int)Resources.RES_ROOT, host.Root.GetResourceId());
                Assert.Equal(0, host.Root.GetNofChildResources());
                // The file exists straight after start, before any periodic save could have run.
                Assert.True(File.Exists(host.ConfigPath));
            }
        }

        [Fact]
        public void Lifecycle_StartsOnFile_StopsSavesAndUnregisters()
        {
            // ServerHost is not started here, so the test builds and drives the server itself over
            // the host's file and folder.
            using (var host = new ServerHost(ServerHost.Sample))
            {
                var server = new ctlrsvc.Persist.PersistServer(host.ConfigPath, host.Folder);
                var stopped = new ManualResetEvent(false);
                server.ServerStoppedFaseCompletedHandler += () => stopped.Set();
                server.Init();
                server.Register();
                server.Prepare();
                server.Start();
                // Start leaves this server in PersistConnector.
                Assert.Same(server, PersistConnector.Server);

                var session = server.RegisterClient("lifecycle");
                var root = session.GetRoot();
                // The four children come from the sample file that was loaded.
                Assert.Equal(4, root.GetNofChildResources());

                server.Stop();
                // The 10 second timeout turns a stop that never completes into a failure instead
                // of a hang.
                Assert.True(stopped.WaitOne(10000));
                root.Dispose();
                session.UnregisterClient();

                // Deleting the file first proves that InfraStop writes it anew rather than leaving
                // the old one.
                File.Delete(host.ConfigPath);
                server.InfraStop();
                Assert.Contains("<ATTR_NAME>letter</ATTR_NAME>", host.SavedText());

                server.Terminate();
                // Terminate clears the connector.
                Assert.Null(PersistConnector.Server);
            }
        }

        [Fact]
        public void ClientSession_RegistersGetsRootAndUnregisters()
        {
            using (var host = new ServerHost().Start())
            {
                // This opens a second session next to the one ServerHost already holds.
                var session = host.Server.RegisterClient("second");
                var root = session.GetRoot();
                Assert.Equal((int)Resources.RES_ROOT, root.GetResourceId());
                root.Dispose();
                session.UnregisterClient();

                // Terminate refuses while any session is still registered.
                host.Shutdown();
                Assert.Null(PersistConnector.Server);
            }
        }

        [Fact]
        public void Navigation_ByIdAttributeValuePathAndSiblings()
        {
            using (var host = new ServerHost(ServerHost.Sample).Start())
            {
                bool ok;
                var root = host.Root;
                // GetChildResource returns the first RES_MEDIA, which in the sample is "plain".
                Assert.Equal("plain", root.GetChildResource((int)Resources.RES_MEDIA).GetStringAttribute((int)Attributes.ATTR_NAME));

                // The client form "1" matches the letter media's stored "REM_TRUE".
                var letter = root.GetChildResourceByAttributeValue((int)Attributes.ATTR_MEDIA_PREPRINTED, "1", out ok);
                Assert.True(ok);
                Assert.Equal("letter", letter.GetStringAttribute((int)Attributes.ATTR_NAME));
                var unconverted = root.GetChildResourceByUnconvertedAttributeValue((int)Attributes.ATTR_MEDIA_PREPRINTED, "REM_TRUE", out ok);
                Assert.Equal(letter.GetUniqueIdentifier(), unconverted.GetUniqueIdentifier());

                // The filter path starts at the session root, while the path on letter is relative
                // to that resource.
                Assert.Equal("120", host.Session.GetStringAttributeByPath("RES_MEDIA[@ATTR_NAME=letter]/ATTR_MEDIA_WEIGHT", out ok));
                Assert.True(ok);
                Assert.Equal("120", letter.GetStringAttributeByPath("ATTR_MEDIA_WEIGHT", out ok));

                // The sibling walk runs in file order: plain media, letter media, job list, and
                // then a fourth child.
                var first = root.GetFirstChildResource(out ok);
                var second = root.GetNextChildResource(first, out ok);
                Assert.Equal(letter.GetUniqueIdentifier(), second.GetUniqueIdentifier());
                var third = root.GetNextChildResource(second, out ok);
                // A direct child of the root has just its own element name as its path.
                Assert.Equal("RES_JOB_LIST", third.GetResourcePath());
                var fourth = root.GetNextChildResource(third, out ok);
                root.GetNextChildResource(fourth, out ok);
                // Asking past the last child gives ok false.
                Assert.False(ok);

                var job = host.Session.GetResourceByPath("RES_JOB_LIST/RES_JOB", out ok);
                Assert.Equal("RES_JOB_LIST/RES_JOB", job.GetResourcePath());
                var parent = job.GetParentResource(out ok);
                Assert.True(ok);
                Assert.Equal(third.GetUniqueIdentifier(), parent.GetUniqueIdentifier());
                // A lookup by unique identifier returns the same resource.
                Assert.Equal(job.GetUniqueIdentifier(), host.Session.GetResourceByUniqueIdentifier(job.GetUniqueIdentifier(), out ok).GetUniqueIdentifier());

                // The root has no parent.
                root.GetParentResource(out ok);
                Assert.False(ok);
            }
        }

        [Fact]
        public void Attributes_StringIntBooleanAndEnum()
        {
            using (var host = new ServerHost().Start())
            {
                bool ok;
                // The media template supplies defaults: sheet height 2970, preprinted false and
                // paper format A4.
                var media = host.Session.CreateResource((int)Resources.RES_MEDIA, ServerHost.Defaults, out ok);
                Assert.True(host.Root.AddChildResource(media));

                Assert.True(media.SetStringAttribute((int)Attributes.ATTR_NAME, "glossy"));
                Assert.Equal("glossy", media.GetStringAttribute((int)Attributes.ATTR_NAME));
                Assert.True(media.SetIntAttribute((int)Attributes.ATTR_MEDIA_WEIGHT, 250));
                Assert.Equal(250, media.GetIntAttribute((int)Attributes.ATTR_MEDIA_WEIGHT));
                Assert.Equal(2970, media.GetIntAttribute((int)Attributes.ATTR_SHEET_HEIGHT));

                Assert.False(media.GetBooleanAttribute((int)Attributes.ATTR_MEDIA_PREPRINTED));
                Assert.True(media.SetBooleanAttribute((int)Attributes.ATTR_MEDIA_PREPRINTED, true));
                Assert.True(media.GetBooleanAttribute((int)Attributes.ATTR_MEDIA_PREPRINTED));
                // The client form of the stored REM_TRUE is its number.
                Assert.Equal("1", media.GetStringAttribute((int)Attributes.ATTR_MEDIA_PREPRINTED));
                Assert.Equal("REM_TRUE", media.GetStringAttributeUnconverted((int)Attributes.ATTR_MEDIA_PREPRINTED, out ok));

                // The unconverted set takes the label, which reads back in client form as "0".
                Assert.True(media.SetStringAttributeUnconverted((int)Attributes.ATTR_MEDIA_PREPRINTED, "REM_FALSE"));
                Assert.Equal("0", media.GetStringAttribute((int)Attributes.ATTR_MEDIA_PREPRINTED));
                // PAPER_FORMAT_A4 is the default label, and its number is 0.
                Assert.Equal("0", media.GetStringAttribute((int)Attributes.ATTR_PAPER_FORMAT));
                Assert.Equal("PAPER_FORMAT_A4", media.GetStringAttributeUnconverted((int)Attributes.ATTR_PAPER_FORMAT, out ok));
            }
        }

        [Fact]
        public void Structure_TemplateResourceAddedReplacedAndRemoved()
        {
            using (var host = new ServerHost(ServerHost.Sample).Start())
            {
                bool ok;
                var jobs = host.Root.GetChildResource((int)Resources.RES_JOB_LIST);
                var job = host.Session.CreateResource((int)Resources.RES_JOB, ServerHost.Defaults, out ok);
                Assert.True(ok);
                // The job template's defaults are priority -1 and wait reason number 0.
                Assert.Equal(-1, job.GetIntAttribute((int)Attributes.ATTR_JOB_PRIORITY));
                Assert.Equal("0", job.GetStringAttribute((int)Attributes.ATTR_WAIT_REASON));
                Assert.True(jobs.AddChildResource(job));
                // The count of two is the sample's job plus the added one.
                Assert.Equal(2, jobs.GetNofChildResources());

                var replacement = host.Session.CreateResource((int)Resources.RES_JOB, ServerHost.Defaults, out ok);
                replacement.SetIntAttribute((int)Attributes.ATTR_INDEX, 7);
                // Replacing keeps the count and puts the replacement, with index 7, in the old
                // job's place.
                Assert.True(jobs.ReplaceChildResource(job, replacement));
                Assert.Equal(2, jobs.GetNofChildResources());
                jobs.GetChildResourceByAttributeValue((int)Attributes.ATTR_INDEX, "7", out ok);
                Assert.True(ok);

                // Removal takes the count back to the sample's single job.
                Assert.True(jobs.RemoveChildResource(replacement));
                Assert.Equal(1, jobs.GetNofChildResources());
                jobs.GetChildResourceByAttributeValue((int)Attributes.ATTR_INDEX, "7", out ok);
                Assert.False(ok);
            }
        }

        [Fact]
        public void Notifications_AttributeChangeAndAddedReachSubscriber()
        {
            using (var host = new ServerHost(ServerHost.Sample).Start())
            {
                bool ok;
                var recorder = new Recorder();
                var jobs = host.Root.GetChildResource((int)Resources.RES_JOB_LIST);
                var job = jobs.GetChildResource((int)Resources.RES_JOB);
                // The subscriptions sit on different resources: attribute changes on the job, and
                // additions on its parent list.
                job.SubscribeAttributeChanged(recorder);
                jobs.SubscribeResourceAdded(recorder);

                job.SetIntAttribute((int)Attributes.ATTR_INDEX, 5);
                // 65 is ATTR_INDEX's id, and 5 is the value set.
                Assert.Equal("attribute " + job.GetUniqueIdentifier() + " 65 5 5 True", recorder.Next());

                var added = host.Session.CreateResource((int)Resources.RES_JOB, ServerHost.Defaults, out ok);
                jobs.AddChildResource(added);
                // The event names the parent list first and the added job second.
                Assert.Equal("ResourceAdded " + jobs.GetUniqueIdentifier() + " " + added.GetUniqueIdentifier(), recorder.Next());
            }
        }

        [Fact]
        public void Persistence_ChangeSurvivesRestart_TransientValueNotWritten()
        {
            using (var host = new ServerHost(ServerHost.Sample).Start())
            {
                var account = host.Root.GetChildResource((int)Resources.RES_ACCOUNT);
                // The sample marks the account domain as transient, so this value stays in memory
                // only.
                account.SetStringAttribute((int)Attributes.ATTR_ACCOUNT_DOMAIN, "transient-domain");
                host.Root.GetChildResource((int)Resources.RES_MEDIA).SetStringAttribute((int)Attributes.ATTR_NAME, "changed");

                // The periodic save writes the change without a stop.
                ServerHost.WaitUntil(() => host.SavedText().Contains("changed"));
                // The file contains the change without any stop.
                Assert.Contains("<ATTR_NAME>changed</ATTR_NAME>", host.SavedText());
                // The transient value is not written to the file.
                Assert.DoesNotContain("transient-domain", host.SavedText());

                host.Restart();
                Assert.Equal("changed", host.Root.GetChildResource((int)Resources.RES_MEDIA).GetStringAttribute((int)Attributes.ATTR_NAME));
                // After the restart the transient attribute reads back empty because it was never
                // saved.
                Assert.Equal("", host.Root.GetChildResource((int)Resources.RES_ACCOUNT).GetStringAttribute((int)Attributes.ATTR_ACCOUNT_DOMAIN));
            }

            // A failed save is tried again at the next period: here the temporary folder is made late.
            using (var host = new ServerHost(ServerHost.Sample))
            {
                var temp = Path.Combine(host.Folder, "temp");
                // The temp folder does not exist yet, so the first save cannot complete.
                host.Start(temp);
                host.Root.GetChildResource((int)Resources.RES_MEDIA).SetStringAttribute((int)Attributes.ATTR_NAME, "retried");
                // The .tmp file appearing shows that a save has been attempted.
                ServerHost.WaitUntil(() => File.Exists(host.ConfigPath + ".tmp"));
                // Creating the folder lets a later period's save succeed.
                Directory.CreateDirectory(temp);
                ServerHost.WaitUntil(() => host.SavedText().Contains("retried"));
                Assert.Contains("<ATTR_NAME>retried</ATTR_NAME>", host.SavedText());
            }
        }

        [Fact]
        public void Recovery_DamagedFileRemovedAndBackupUsed()
        {
            // The config holds only the first 200 characters of the sample, so it cannot load,
            // while .bak holds the whole sample.
            using (var host = new ServerHost(ServerHost.Sample.Substring(0, 200)))
            {
                File.WriteAllText(host.ConfigPath + ".bak", ServerHost.Sample);
                host.Start();
                // The tree comes from the backup.
                Assert.Equal(4, host.Root.GetNofChildResources());
                // The damaged current file is deleted.
                Assert.False(File.Exists(host.ConfigPath));
            }

            // A backup that cannot be written leaves the loaded current file in place.
            using (var host = new ServerHost(ServerHost.Sample))
            {
                // A directory at the .bak path makes writing the backup impossible.
                Directory.CreateDirectory(host.ConfigPath + ".bak");
                host.Start();
                Assert.Equal(4, host.Root.GetNofChildResources());
                Assert.True(File.Exists(host.ConfigPath));
            }
        }

        [Fact]
        public void Backup_WritesFileAndTellsMonitor()
        {
            using (var host = new ServerHost(ServerHost.Sample).Start())
            {
                var monitor = new Recorder();
                var backup = Path.Combine(host.Folder, "copy.xml");
                // The result arrives through the monitor as "backup True".
                host.Session.CreateBackupFile(backup, monitor);
                Assert.Equal("backup True", monitor.Next());
                // The backup matches the saved file byte for byte as text.
                Assert.Equal(host.SavedText(), File.ReadAllText(backup));
            }
        }

        [Fact]
        public void Normalization_InvalidValueReplacedSavedAndReportedFatal()
        {
            // The weight is not an integer and the empty preprinted value is not a label, while
            // the empty name is a valid string.
            var damaged = "<RES_ROOT><RES_MEDIA><ATTR_MEDIA_WEIGHT>heavy</ATTR_MEDIA_WEIGHT>"
                + "<ATTR_MEDIA_PREPRINTED></ATTR_MEDIA_PREPRINTED><ATTR_NAME></ATTR_NAME></RES_MEDIA></RES_ROOT>";
            using (var host = new ServerHost(damaged))
            {
                // The first start throws, but only after replacing the invalid values and saving
                // them.
                Assert.Throws<DusFatalError>(() => host.Start());
                var saved = host.SavedText();
                // The invalid values were replaced by the adaptors' defaults, 0 and REM_FALSE.
                Assert.Contains("<ATTR_MEDIA_WEIGHT>0</ATTR_MEDIA_WEIGHT>", saved);
                Assert.Contains("<ATTR_MEDIA_PREPRINTED>REM_FALSE</ATTR_MEDIA_PREPRINTED>", saved);

                // The second start loads the normalized file without error.
                host.Start();
                Assert.Equal(0, host.Root.GetChildResource((int)Resources.RES_MEDIA).GetIntAttribute((int)Attributes.ATTR_MEDIA_WEIGHT));
            }
        }
    }
}
