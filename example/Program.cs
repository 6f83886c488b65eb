// Plays the hosting controller service, which is not part of this code: it drives PersistServer
// through its lifecycle and, as one client, creates a resource and reads its values back.
using System;
using System.IO;
using System.Threading;
using Ixvera.ctlrsvc.Persist;
using Ixvera.ctlrsvc.Persist.Types;
using Ixvera.IFace.Persisti;

namespace Ixvera.Example
{
    /// <summary>
    /// Builds a persist server over config.xml in the folder given as the only argument, and uses
    /// the same folder as the temp directory. It runs the lifecycle in this order: Init, Register,
    /// Prepare and Start before any client work. As a single client, it creates a media resource
    /// under the root, sets a string, an integer and a boolean attribute, and prints them back. On
    /// shutdown it calls Stop, waits for the stopped event, disposes the handles, unregisters the
    /// session, and then calls InfraStop, Terminate and Dispose.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // A wrong argument count ends with exit code 2 before any server is built.
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: Example <folder>");
                return 2;
            }

            var folder = Path.GetFullPath(args[0]);
            IPersist server = new PersistServer(Path.Combine(folder, "config.xml"), folder);
            using (var stopped = new ManualResetEvent(false))
            {
                // The handler is attached before Stop, so the Set that the later WaitOne depends
                // on cannot be missed.
                server.ServerStoppedFaseCompletedHandler += () => stopped.Set();
                server.Init();
                server.Register();
                server.Prepare();
                server.Start();

                // This reaches the server through PersistConnector rather than the local variable,
                // as any in-process client would after Start.
                var session = PersistConnector.Server.RegisterClient("example");
                var root = session.GetRoot();
                bool success;
                var properties = new ResourceProperties { Access = AccessType.READ_WRITE, Backup = BackupType.NOT_DEFINED };
                var media = session.CreateResource((int)Resources.RES_MEDIA, properties, out success);
                // CreateResource returns a detached resource. It only becomes part of the tree
                // once AddChildResource attaches it to the root.
                root.AddChildResource(media);

                media.SetStringAttribute((int)Attributes.ATTR_NAME, "plain paper");
                media.SetIntAttribute((int)Attributes.ATTR_MEDIA_WEIGHT, 80);
                media.SetBooleanAttribute((int)Attributes.ATTR_MEDIA_PREPRINTED, true);

                Console.WriteLine("resource: " + media.GetResourcePath());
                Console.WriteLine("name: " + media.GetStringAttribute((int)Attributes.ATTR_NAME));
                Console.WriteLine("weight: " + media.GetIntAttribute((int)Attributes.ATTR_MEDIA_WEIGHT));
                // The boolean prints twice: once in client form ("1") and once as the stored enum
                // label ("REM_TRUE").
                Console.WriteLine("preprinted: " + media.GetStringAttribute((int)Attributes.ATTR_MEDIA_PREPRINTED)
                    + " (" + media.GetStringAttributeUnconverted((int)Attributes.ATTR_MEDIA_PREPRINTED, out success) + ")");
                Console.WriteLine("root children: " + root.GetNofChildResources());

                server.Stop();
                // WaitOne has no timeout here, so a stop that never completes blocks the program.
                stopped.WaitOne();
                // Every handle is disposed and the session unregistered before InfraStop and
                // Terminate, because Terminate refuses while a session is still registered.
                media.Dispose();
                root.Dispose();
                session.UnregisterClient();
                server.InfraStop();
                server.Terminate();
                server.Dispose();
            }
            return 0;
        }
    }
}
