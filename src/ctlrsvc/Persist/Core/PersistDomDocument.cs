/*
 * Keeps an XML configuration document in memory and persists it through three sibling files: the
 * main file, a ".tmp" file that each save writes first and then renames into place, and a ".bak"
 * copy refreshed at load. The constructor calls Load, which tries the temporary file (left by an
 * interrupted save), then the main file, then the backup, and can create a fresh document with a
 * given root element. Node-change events, once EnableChangedEvents is called, set a volatile dirty
 * flag. Save writes only while that flag is set: it clones the tree under the server active
 * object's lock and writes the clone under mSyncLock. Failed saves are counted, and the third
 * failure in a row is reported as fatal.
 */
using Ixvera.IFace.AO;
using Ixvera.IFace.Persisti;
using Ixvera.Proglibs.Dus;
using System;
using System.Xml;

namespace Ixvera.ctlrsvc.Persist.Core
{
    public class PersistDomDocument
    {
        /// <summary>
        /// Number of consecutive failed saves allowed; when the counter reaches 3 the error goes to
        /// FatalException instead of NonFatalException.
        /// </summary>
        private const int MaximumSaveRetries = 3;
        /// <summary>
        /// Reset after each successful save, so only failures in a row count toward the limit.
        /// </summary>
        private int mRetryCounter;
        private readonly string mConfigXmlPath;
        private readonly string mConfigXmlTmpPath;
        private readonly string mConfigXmlBckPath;
        /// <summary>
        /// Save moves the old main file here under a random name and then deletes it.
        /// </summary>
        private readonly string mTempDirectory;
        /// <summary>
        /// Guards Save against reentry; it is set and cleared only around the save body, without
        /// the lock.
        /// </summary>
        private bool mIsBusy;
        // - can readily done by different threads
        private volatile bool mIsDirty;
        private readonly XmlDocument mXmlDocument;

        public string ConfigFile { get { return mConfigXmlPath; } }
        public string TemporaryFile { get { return mConfigXmlTmpPath; } }
        public string BackupFile { get { return mConfigXmlBckPath; } }
        public XmlDocument Doc { get { return mXmlDocument; } }
        public bool IsDirty
        {
            get { return mIsDirty; }
            set { mIsDirty = true; }
        }

        /// <summary>
        /// Serializes file work on the configuration files between Save and CreateBackupFileIntern.
        /// </summary>
        private readonly object mSyncLock = new object();
        private readonly string TMP_EXT = ".tmp";
        private readonly string BCK_EXT = ".bak";

        public PersistDomDocument(string configFile, string tempDirectory, bool createNewFile, string rootnode)
        {
            Dus.Trace2("Using following configuration file: " + configFile);
            mConfigXmlPath = configFile;
            // For example, "config.xml" gives "config.xml.tmp" here and "config.xml.bak" below.
            mConfigXmlTmpPath = mConfigXmlPath + TMP_EXT;
            mConfigXmlBckPath = mConfigXmlPath + BCK_EXT;
            mTempDirectory = tempDirectory;

            Dus.Trace2("Current config file location : " + mConfigXmlPath + " exists :" + System.IO.File.Exists(mConfigXmlPath));
            Dus.Trace2("Temporary config file location : " + mConfigXmlTmpPath + " exists :" + System.IO.File.Exists(mConfigXmlTmpPath));
            Dus.Trace2("Backup config file location : " + mConfigXmlBckPath + " exists : " + System.IO.File.Exists(mConfigXmlBckPath));

            mXmlDocument = new XmlDocument();
            Load(createNewFile, rootnode);
            Dus.Trace2("persist document fully constructed");
        }

        /// <summary>
        /// Until this is called, node edits do not set the dirty flag, so Save writes only when the
        /// flag is set another way, as SaveOnTerminate does.
        /// </summary>
        public void EnableChangedEvents()
        {
            mXmlDocument.NodeChanged += Changed;
            mXmlDocument.NodeRemoved += Changed;
            mXmlDocument.NodeInserted += Changed;
        }

        public void CreateBackupFileIntern(string fileName)
        {
            Dus.Trace2("--> Create backup file intern: " + fileName);
            // Copying the main file onto itself is skipped; any copy error is passed to
            // Dus.FatalException.
            if (mConfigXmlPath.Equals(fileName) == false)
            {
                try
                {
                    lock (mSyncLock)
                    {
                        // Overwrites any existing file at fileName.
                        System.IO.File.Copy(mConfigXmlPath, fileName, true);
                    }
                }
                catch (Exception e)
                {
                    Dus.Trace1("Unable to create a backup file intern: " + fileName);
                    Dus.FatalException(e);
                }
            }
            Dus.Trace2("<-- Create backup file intern finished");
        }

        public void CreateBackupFile(string fileName, IServerOperationMonitor resultMonitor)
        {
            Dus.Trace2("--> Create backup file: " + fileName);
            CreateBackupFileIntern(fileName);
            Dus.Trace2("<-- Create backup file finished");
            // Reports true whenever CreateBackupFileIntern returns.
            resultMonitor.BackupCreated(true);
        }

        public void SaveOnTerminate(IActiveObject serverActiveObject)
        {
            // Forces a write even with no edits since the last save; Save still returns early if
            // another save is running.
            mIsDirty = true;
            Save(serverActiveObject); // - force save                     
        }

        // - note that caller must take advertence as to when he actually calls save
        // - the common protocol is that .save() is called after saving N changes in the class
        public void Save(IActiveObject serverActiveObject)
        {
            // The dirty flag is cleared before writing, so edits made during the write mark it
            // again and the next call saves them; a failed write sets it again too.
            if (mIsDirty == false)
            {
                return;
            }
            // A caller that arrives during a write returns without saving; the flag stays set for
            // a later call.
            if (mIsBusy == true)
            {
                return;
            }

            mIsBusy = true;
            mIsDirty = false;
            Dus.Trace2("--> Save()");
            try
            {
                XmlDocument clone;
                // The tree is cloned under the active object's lock so it cannot change mid-copy;
                // the slower disk write then uses the clone without holding that lock.
                using (serverActiveObject.Lock())
                {
                    Dus.Trace2("# Cloning config tree");
                    clone = mXmlDocument.Clone() as XmlDocument;
                    Dus.Trace2("# Cloning finished");
                }

                lock (mSyncLock)
                {
                    if (System.IO.File.Exists(mConfigXmlTmpPath))
                    {
                        Dus.Trace1("Warning temporary configuration file still exists and will be overwritten");
                    }

                    // -- save to temporary file name:                        
                    using (var filestream = new System.IO.FileStream(mConfigXmlTmpPath, System.IO.FileMode.Create))
                    {
                        clone.Save(filestream);
                        // Flushing through to disk makes the temp file complete before it replaces
                        // the main file.
                        filestream.Flush(true);
                    }

                    if (System.IO.File.Exists(mConfigXmlPath))
                    {
                        // File.Move does not overwrite an existing destination, so the old main
                        // file is moved aside and deleted to clear the path for the rename.
                        var randomFile = System.IO.Path.Combine(mTempDirectory, System.IO.Path.GetRandomFileName());
                        System.IO.File.Move(mConfigXmlPath, randomFile);
                        System.IO.File.Delete(randomFile);
                    }
                    Dus.Assert(!System.IO.File.Exists(mConfigXmlPath), "Config.xml file cannot be present at this time.");
                    System.IO.File.Move(mConfigXmlTmpPath, mConfigXmlPath);
                }
                mRetryCounter = 0;
            }
            catch (Exception e)
            {
                // The dirty flag is set again after a failure, so the next call retries.
                mIsDirty = true;
                mRetryCounter++;
                if (mRetryCounter >= MaximumSaveRetries)
                {
                    Dus.Trace1("Unable to save configuration file! Max retries: " + MaximumSaveRetries + " reached!");
                    Dus.FatalException(e);
                }
                else
                {
                    Dus.Trace1("Unable to save configuration file! Max retries: " + MaximumSaveRetries + " retry counter: " + mRetryCounter);
                    Dus.NonFatalException(e);
                }
            }
            finally
            {
                mIsBusy = false;
            }
            Dus.Trace2("<-- Save()");
        }

        private void Changed(object sender, XmlNodeChangedEventArgs e)
        {
            mIsDirty = true;
        }

        /// <summary>
        /// Loads source into mXmlDocument and, if a destination is given, deletes any existing
        /// destination and then moves or copies source onto it. The result tells whether the load
        /// succeeded, even when the later file step failed.
        /// </summary>
        private bool LoadAndCopyFile(string tag, string source, string destination = "", bool fileCopy = false)
        {
            bool isLoaded = false;
            try
            {
                if (System.IO.File.Exists(source))
                {
                    Dus.Trace1("Loading <" + tag + "> configuration file: " + source);
                    mXmlDocument.Load(source);
                    Dus.Trace1("Loading done. Source:<" + source + "> contains valid xml.");

                    isLoaded = true;
                    if (string.IsNullOrEmpty(destination) == false)
                    {
                        if (System.IO.File.Exists(destination))
                        {
                            Dus.Trace1("Deleting destination " + destination);
                            System.IO.File.Delete(destination);
                            Dus.Trace1("Deleting done");
                        }
                        if (fileCopy)
                        {
                            Dus.Trace1("Copying " + source + " -> " + destination);
                            System.IO.File.Copy(source, destination);
                            Dus.Trace1("Copying done");
                        }
                        else
                        {
                            Dus.Trace1("Moving " + source + " -> " + destination);
                            System.IO.File.Move(source, destination);
                            Dus.Trace1("Moving done");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Dus.Trace1("Detecting possible file locks");
                // The lock lookup only writes trace lines for diagnosis.
                Utility.FileUtil.WhoIsLocking(source).ForEach(p => { Dus.Trace1(string.Format("File:{0} locked by process:{1}", source, p.ProcessName)); });
                Utility.FileUtil.WhoIsLocking(destination).ForEach(p => { Dus.Trace1(string.Format("File:{0} locked by process:{1}", destination, p.ProcessName)); });
                Dus.Trace1("Error detected in LoadAndCopyFile" + e.ToString());
                Dus.Trace1("Invalid <" + tag + "> configuration file detected: " + source);
                Dus.Trace1("Removing invalid configuration file : " + source);
                // Only a source that failed to load is deleted; when only the delete, copy or move
                // failed, the loaded source is kept.
                if (!isLoaded)
                    System.IO.File.Delete(source);
            }
            return isLoaded;
        }

        private void Load(bool createNewFile, string rootnode)
        {
            // # 1 - try to load the temporary file name => assume that the .save() method was terminated incorrectly:
            //       and finish it: the temporary file replaces the stale current file
            if (LoadAndCopyFile("TEMPORARY", mConfigXmlTmpPath, mConfigXmlPath))
            {
                return;
            }

            // # 2 - try to load the normal file => assume that no crash was detected:
            if (LoadAndCopyFile("CURRENT", mConfigXmlPath, mConfigXmlBckPath, true))
            {
                return;
            }

            // # 3 - try to load the backup file
            if (LoadAndCopyFile("BACKUP", mConfigXmlBckPath, ""))
            {
                return;
            }

            // Reached when all three files are missing or failed to parse; files that failed to
            // parse were deleted by LoadAndCopyFile.
            if (createNewFile)
            {
                Dus.Trace1("No file found, creating new file : " + mConfigXmlPath + " with root: " + rootnode);
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(mConfigXmlPath));
                // Create the new XML file to contain the configuration and save it.
                using (var filestream = new System.IO.FileStream(mConfigXmlPath, System.IO.FileMode.Create))
                {
                    mXmlDocument.AppendChild(mXmlDocument.CreateElement(rootnode));
                    mXmlDocument.Save(filestream);
                    filestream.Flush(true);
                }
                return;
            }

            // Reached when nothing loaded and createNewFile is false.
            Dus.Trace1("Invalid BACKUP configuration file detected: " + mConfigXmlBckPath);
            Dus.Fatal("Unable to recover to a safe state");
        }
    }
}
