/*
 * These tests cover the rules behind the jobs. They check filter syntax in paths, read-only and
 * secret guards, batch and path-based attribute access, structural calls and templates, property
 * attributes in the XML, the order in which files are tried at load, and the bookkeeping of event
 * subscriptions and handles. Several tests cast to PersistServer and read the Total of its
 * resource and attribute event stores, to prove that unsubscribe, dispose and unregister leave no
 * handler behind.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml;
using Ixvera.ctlrsvc.Persist;
using Ixvera.ctlrsvc.Persist.Types;
using Ixvera.IFace.Persisti;
using Ixvera.Proglibs.Dus;
using Xunit;

namespace Ixvera.Persist.Tests
{
    /// <summary>
    /// The rules, branches and error paths that the jobs rest on.
    /// </summary>
    public class RuleTests
    {
        /// <summary>
        /// This selects the media whose name is "letter" and then its preprinted attribute.
        /// </summary>
        private const string LetterPreprinted = "RES_MEDIA[@ATTR_NAME=letter]/ATTR_MEDIA_PREPRINTED";

        [Fact]
        public void ComplexQuery_MalformedFilterIsFatal_UnmatchedFilterFails()
        {
            using (var host = new ServerHost(ServerHost.Sample).Start())
            {
                bool ok;
                // The filter lacks '@'. Each malformed filter below throws DusFatalError with a
                // message naming the missing character.
                var e = Assert.Throws<DusFatalError>(() => host.Session.GetStringAttributeByPath("RES_MEDIA[ATTR_NAME=letter]/ATTR_NAME", out ok));
                Assert.Contains("Expected '@'", e.Message);
                e = Assert.Throws<DusFatalError>(() => host.Session.GetStringAttributeByPath("RES_MEDIA[@ATTR_NAME]/ATTR_NAME", out ok));
                Assert.Contains("Expected '='", e.Message);
                e = Assert.Throws<DusFatalError>(() => host.Session.GetStringAttributeByPath("RES_MEDIA[@ATTR_NAME=letter/ATTR_NAME", out ok));
                Assert.Contains("Expected ']'", e.Message);

                // A well-formed filter that matches nothing does not throw: it returns "" and ok
                // false.
                Assert.Equal("", host.Session.GetStringAttributeByPath("RES_MEDIA[@ATTR_NAME=none]/ATTR_NAME", out ok));
                Assert.False(ok);
            }
        }

        [Fact]
        public void Guards_ReadOnlyValueKept_SecretOnlyThroughSecretCalls()
        {
            using (var host = new ServerHost(ServerHost.Sample).Start())
            {
                var account = host.Root.GetChildResource((int)Resources.RES_ACCOUNT);
                // The sample marks the account user as read-only, so the set returns false and
                // "admin" is kept.
                Assert.False(account.SetStringAttribute((int)Attributes.ATTR_ACCOUNT_USER, "root"));
                Assert.Equal("admin", account.GetStringAttribute((int)Attributes.ATTR_ACCOUNT_USER));

                // The password is secret, so plain reads, plain writes and GetAllAttributes all
                // throw.
                Assert.Throws<DusFatalError>(() => account.GetStringAttribute((int)Attributes.ATTR_ACCOUNT_PASSWORD));
                Assert.Throws<DusFatalError>(() => account.SetStringAttribute((int)Attributes.ATTR_ACCOUNT_PASSWORD, "x"));
                Assert.Throws<DusFatalError>(() => account.GetAllAttributes(true));
                Assert.True(account.SetStringAttributeSecret((int)Attributes.ATTR_ACCOUNT_PASSWORD, "new"));
                Assert.Equal("new", account.GetStringAttributeSecret((int)Attributes.ATTR_ACCOUNT_PASSWORD));

                // A new secret attribute's value stays out of the trace.
                var log = new StringWriter();
                var listener = new TextWriterTraceListener(log);
                // Trace.Listeners is process-wide, so the listener is removed straight after the
                // one call it watches.
                Trace.Listeners.Add(listener);
                var secret = new AttributeItem { Id = (int)Attributes.ATTR_NAME, Value = "hidden", Properties = new AttributeProperties { Secret = true } };
                Assert.True(account.CreateAttribute(secret));
                Trace.Listeners.Remove(listener);
                // The trace shows the value as "xxx" in place of the real text.
                Assert.Contains("value xxx", log.ToString());
                Assert.DoesNotContain("hidden", log.ToString());
            }
        }

        [Fact]
        public void Attributes_SeveralAtOnce_ByPath_CreatedDeletedListed()
        {
            using (var host = new ServerHost(ServerHost.Sample).Start())
            {
                bool ok;
                List<AttributeItem> values;
                var media = host.Root.GetChildResource((int)Resources.RES_MEDIA);
                // Both attributes exist on the media, so the batch succeeds.
                Assert.True(media.SetMultipleAttribute(new List<AttributeItem>
                {
                    new AttributeItem { Id = (int)Attributes.ATTR_NAME, Value = "a4" },
                    new AttributeItem { Id = (int)Attributes.ATTR_MEDIA_WEIGHT, Value = "90" }
                }));
                Assert.True(media.GetMultipleAttribute(new List<int> { (int)Attributes.ATTR_NAME, (int)Attributes.ATTR_MEDIA_WEIGHT }, out values));
                // Values come back in the order of the requested ids.
                Assert.Equal(new[] { "a4", "90" }, values.Select(v => v.Value));
                // The sample media has no ATTR_SHEET_HEIGHT, so this batch reports false.
                Assert.False(media.SetMultipleAttribute(new List<AttributeItem>
                {
                    new AttributeItem { Id = (int)Attributes.ATTR_SHEET_HEIGHT, Value = "1" },
                    new AttributeItem { Id = (int)Attributes.ATTR_NAME, Value = "a4" }
                }));
                // One missing id makes the whole read false.
                Assert.False(media.GetMultipleAttribute(new List<int> { (int)Attributes.ATTR_NAME, (int)Attributes.ATTR_SHEET_HEIGHT }, out values));

                // The path is relative to the media itself.
                Assert.True(media.SetMultipleAttributeByPath(new List<AttributeItemByPath> { new AttributeItemByPath { Path = "ATTR_NAME", Value = "b5" } }));
                Assert.True(media.GetMultipleAttributeByPath(new List<string> { "ATTR_NAME" }, out values));
                Assert.Equal("b5", values[0].Value);

                // The set by path takes the client number, and the unconverted read shows the
                // stored label.
                Assert.True(host.Session.SetStringAttributeByPath(LetterPreprinted, "0"));
                Assert.Equal("REM_FALSE", host.Session.GetStringAttributeByPathUnconverted(LetterPreprinted, out ok));
                Assert.True(host.Session.SetStringAttributeByPathUnconverted(LetterPreprinted, "REM_TRUE"));
                Assert.Equal("1", host.Session.GetStringAttributeByPath(LetterPreprinted, out ok));

                Assert.True(media.CreateAttribute(new AttributeItem { Id = (int)Attributes.ATTR_SHEET_HEIGHT, Value = "2970" }));
                Assert.Equal(2970, media.GetIntAttribute((int)Attributes.ATTR_SHEET_HEIGHT));
                // Four means the three loaded attributes plus the one just created.
                Assert.Equal(4, media.GetAllAttributes(true).Count);
                // With convert true, values are in client form; with false, in stored form.
                Assert.Contains(media.GetAllAttributes(true), a => a.Id == (int)Attributes.ATTR_MEDIA_PREPRINTED && a.Value == "0");
                Assert.Contains(media.GetAllAttributes(false), a => a.Id == (int)Attributes.ATTR_MEDIA_PREPRINTED && a.Value == "REM_FALSE");
                Assert.True(media.DeleteAttribute((int)Attributes.ATTR_SHEET_HEIGHT));
                Assert.False(media.HasAttribute((int)Attributes.ATTR_SHEET_HEIGHT));
            }
        }

        [Fact]
        public void Structure_ChildCreated_RemovedByValueAndAll_UnknownTemplateFails()
        {
            using (var host = new ServerHost(ServerHost.Sample).Start())
            {
                bool ok;
                // CreateChildResource attaches as well, taking the root from four children to
                // five.
                host.Root.CreateChildResource((int)Resources.RES_NOTE, ServerHost.Defaults, out ok);
                Assert.True(ok);
                Assert.True(host.Root.HasChildResource((int)Resources.RES_NOTE));
                Assert.Equal(5, host.Root.GetNofChildResources());

                // This removes the media whose name is "letter".
                Assert.True(host.Root.RemoveChildResourceByAttributeValue((int)Attributes.ATTR_NAME, "letter"));
                Assert.Equal(4, host.Root.GetNofChildResources());
                host.Root.RemoveAllChildResources();
                Assert.Equal(0, host.Root.GetNofChildResources());

                // 9999 has no template.
                host.Session.CreateResource(9999, ServerHost.Defaults, out ok);
                Assert.False(ok);
            }
        }

        [Fact]
        public void Templates_EveryResourceCreatesAndLoadsAgain()
        {
            using (var host = new ServerHost().Start())
            {
                bool ok;
                // Every resource id except the root must have a working template whose result can
                // be attached.
                foreach (Resources id in System.Enum.GetValues(typeof(Resources)))
                {
                    if (id == Resources.RES_ROOT)
                        continue;
                    Assert.True(host.Root.AddChildResource(host.Session.CreateResource((int)id, ServerHost.Defaults, out ok)), id.ToString());
                    Assert.True(ok, id.ToString());
                }
                host.Restart();
                // There is one child for each non-root member, 18 in all, and all must reload from
                // the saved file.
                Assert.Equal(18, host.Root.GetNofChildResources());
            }
        }

        [Fact]
        public void Properties_ReadFromAndWrittenToXml_UnknownOrMisplacedIsFatal()
        {
            using (var host = new ServerHost(ServerHost.Sample).Start())
            {
                bool ok;
                var account = host.Root.GetChildResource((int)Resources.RES_ACCOUNT);
                // This sets every attribute property at once, so each must survive a save and a
                // reload.
                Assert.True(account.CreateAttribute(new AttributeItem
                {
                    Id = (int)Attributes.ATTR_CONTACT_NAME,
                    Value = "ops",
                    Properties = new AttributeProperties { Access = AccessType.READ_WRITE, Backup = BackupType.Engine, Notification = true, Secret = true }
                }));
                // Temporary on a resource is written as the DynamicList attribute, and Service as
                // backup "service".
                var properties = new ResourceProperties { Access = AccessType.READ_WRITE, Backup = BackupType.Service, Temporary = true };
                host.Root.AddChildResource(host.Session.CreateResource((int)Resources.RES_MEDIA_LIST, properties, out ok));

                host.Restart();
                var saved = new XmlDocument();
                saved.LoadXml(host.SavedText());
                // Properties appear in the saved XML as attributes of the element, with lowercase
                // values.
                Assert.Equal("true", saved.SelectSingleNode("//ATTR_ACCOUNT_USER/@ReadOnly").Value);
                Assert.Equal("true", saved.SelectSingleNode("//ATTR_ACCOUNT_DOMAIN/@Transient").Value);
                Assert.Equal("true", saved.SelectSingleNode("//ATTR_INDEX/@Notification").Value);
                Assert.Equal("engine", saved.SelectSingleNode("//ATTR_CONTACT_NAME/@Backup").Value);
                Assert.Equal("true", saved.SelectSingleNode("//ATTR_CONTACT_NAME/@Secret").Value);
                Assert.Equal("service", saved.SelectSingleNode("//RES_MEDIA_LIST/@Backup").Value);
                Assert.Equal("true", saved.SelectSingleNode("//RES_MEDIA_LIST/@DynamicList").Value);

                account = host.Root.GetChildResource((int)Resources.RES_ACCOUNT);
                // After the reload the read-only user and the secret contact still enforce their
                // guards.
                Assert.False(account.SetStringAttribute((int)Attributes.ATTR_ACCOUNT_USER, "root"));
                Assert.Equal("ops", account.GetStringAttributeSecret((int)Attributes.ATTR_CONTACT_NAME));
                Assert.Throws<DusFatalError>(() => account.GetStringAttribute((int)Attributes.ATTR_CONTACT_NAME));
            }

            // DynamicList belongs on resources only, so on an attribute it makes the start fatal.
            using (var host = new ServerHost("<RES_ROOT><RES_MEDIA><ATTR_NAME DynamicList=\"true\">x</ATTR_NAME></RES_MEDIA></RES_ROOT>"))
                Assert.Throws<DusFatalError>(() => host.Start());
            // An unknown property name is fatal too.
            using (var host = new ServerHost("<RES_ROOT><RES_MEDIA Colour=\"red\" /></RES_ROOT>"))
                Assert.Throws<DusFatalError>(() => host.Start());
        }

        [Fact]
        public void Load_DamagedTemporaryRemoved_ValidTemporaryTakenFirst()
        {
            using (var host = new ServerHost(ServerHost.Sample))
            {
                var temporary = host.ConfigPath + ".tmp";
                // A truncated .tmp file is deleted, and the regular config is loaded instead.
                File.WriteAllText(temporary, "<RES_ROOT><RES_NO");
                host.Start();
                Assert.False(File.Exists(temporary));
                Assert.Equal(4, host.Root.GetNofChildResources());
                // The server is shut down so that the next start reads the files again.
                host.Shutdown();

                // A valid .tmp file takes precedence over the config. Its one RES_NOTE child is
                // then saved into the config and the .tmp file removed.
                File.WriteAllText(temporary, "<RES_ROOT><RES_NOTE /></RES_ROOT>");
                host.Start();
                Assert.Equal(1, host.Root.GetNofChildResources());
                Assert.True(host.Root.HasChildResource((int)Resources.RES_NOTE));
                Assert.False(File.Exists(temporary));
                Assert.Contains("RES_NOTE", host.SavedText());
            }
        }

        [Fact]
        public void ResourceEvents_UpdatedReplacedRemoved_UntilUnsubscribed()
        {
            using (var host = new ServerHost(ServerHost.Sample).Start())
            {
                bool ok;
                var recorder = new Recorder();
                var jobs = host.Root.GetChildResource((int)Resources.RES_JOB_LIST);
                var job = jobs.GetChildResource((int)Resources.RES_JOB);
                job.SubscribeResourceUpdated(recorder);
                jobs.SubscribeResourceReplaced(recorder);
                jobs.SubscribeResourceRemoved(recorder);

                job.TriggerResourceUpdatedNotification();
                // ResourceUpdated names the job as both source and subject.
                Assert.Equal("ResourceUpdated " + job.GetUniqueIdentifier() + " " + job.GetUniqueIdentifier(), recorder.Next());

                var replacement = host.Session.CreateResource((int)Resources.RES_JOB, ServerHost.Defaults, out ok);
                jobs.ReplaceChildResource(job, replacement);
                // ResourceReplaced names the parent list and then the replacement.
                Assert.Equal("ResourceReplaced " + jobs.GetUniqueIdentifier() + " " + replacement.GetUniqueIdentifier(), recorder.Next());

                jobs.RemoveChildResource(replacement);
                // ResourceRemoved names the parent list and then the removed replacement.
                Assert.Equal("ResourceRemoved " + jobs.GetUniqueIdentifier() + " " + replacement.GetUniqueIdentifier(), recorder.Next());

                var server = (PersistServer)host.Server;
                jobs.UnsubscribeResourceRemoved(recorder);
                jobs.UnsubscribeResourceReplaced(recorder);
                job.UnsubscribeResourceUpdated(recorder);
                // Once all three subscriptions are undone, the store holds no resource handler.
                Assert.Equal(0, server.ResourceEventStore.Total);
            }
        }

        [Fact]
        public void AttributeHandlers_RemovedOnUnsubscribeCleanupAndUnregister()
        {
            using (var host = new ServerHost(ServerHost.Sample).Start())
            {
                bool ok;
                var server = (PersistServer)host.Server;
                var recorder = new Recorder();
                var witness = new Recorder();
                var jobs = host.Root.GetChildResource((int)Resources.RES_JOB_LIST);
                var job = jobs.GetChildResource((int)Resources.RES_JOB);
                // The witness's added event marks when earlier work on the session has run.
                jobs.SubscribeResourceAdded(witness);

                job.SubscribeAttributeChanged(recorder);
                // The subscription is undone before the change, so the recorder must hear nothing.
                job.UnsubscribeAttributeChanged(recorder);
                job.SetIntAttribute((int)Attributes.ATTR_INDEX, 9);
                // Both calls run on the session's scheduler in order, so the witness's event comes
                // after any the recorder would have had.
                jobs.AddChildResource(host.Session.CreateResource((int)Resources.RES_JOB, ServerHost.Defaults, out ok));
                // This waits for the witness's event.
                witness.Next();
                Assert.Equal(0, recorder.Count);

                job.SubscribeAttributeChanged(recorder);
                // Removing the job from the tree leaves its attribute handler registered.
                jobs.RemoveChildResource(job);
                Assert.Equal(1, server.AttributeEventStore.Total);
                // Disposing the handle removes the handler.
                job.Dispose();
                Assert.Equal(0, server.AttributeEventStore.Total);

                // A second session subscribes through its own handle. After that handle is
                // disposed and the session unregisters, no attribute handler is left.
                var other = host.Server.RegisterClient("other");
                var otherJob = other.GetResourceByPath("RES_JOB_LIST/RES_JOB", out ok);
                otherJob.SubscribeAttributeChanged(recorder);
                otherJob.Dispose();
                other.UnregisterClient();
                Assert.Equal(0, server.AttributeEventStore.Total);
            }
        }

        [Fact]
        public void RemovedResource_CleanedOnlyWhenLastHandleDisposed()
        {
            using (var host = new ServerHost(ServerHost.Sample).Start())
            {
                bool ok;
                var jobs = host.Root.GetChildResource((int)Resources.RES_JOB_LIST);
                var first = jobs.GetChildResource((int)Resources.RES_JOB);
                // These are two handles on the same job.
                var second = jobs.GetChildResource((int)Resources.RES_JOB);
                var id = first.GetUniqueIdentifier();

                Assert.True(jobs.RemoveChildResource(first));
                Assert.Equal(0, jobs.GetNofChildResources());
                // Disposing one handle leaves the removed job reachable by its identifier through
                // the other handle.
                first.Dispose();
                // The handle from this lookup is disposed at once so it does not keep the job
                // alive itself.
                host.Session.GetResourceByUniqueIdentifier(id, out ok).Dispose();
                Assert.True(ok);

                second.Dispose();
                // With the last handle gone, the removed job is cleaned and the lookup fails.
                host.Session.GetResourceByUniqueIdentifier(id, out ok);
                Assert.False(ok);
            }
        }
    }
}
