/*
 * Shared helpers for the persist code. Disposable gives a run-once dispose pattern.
 * ConcurrentTable1D and ConcurrentTable2D map one key or a pair of keys to a list of values on a
 * ConcurrentDictionary: a missing key reads as a shared empty list, and removing the last value of
 * a key drops that key. The small static classes wrap typed actions for IActiveObject.Schedule,
 * fill in default attribute properties, and forward trace calls. FileUtil asks the Windows Restart
 * Manager which processes hold a file open.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Diagnostics;
using Ixvera.Proglibs.Dus;
using Ixvera.ctlrsvc.Persist.Core;
using Ixvera.IFace.AO;
using Ixvera.IFace.Persisti;

namespace Ixvera.ctlrsvc.Persist.Utility
{
    /// <summary>
    /// Subclasses put managed cleanup in DisposeManaged and may override DisposeUnmanaged; both are
    /// reached only through Dispose or the finalizer.
    /// </summary>
    public abstract class Disposable : IDisposable
    {   
        /// <summary>
        /// Set under the lock before any cleanup runs, so a second Dispose, or the finalizer after
        /// a Dispose, does nothing.
        /// </summary>
        protected bool mDisposed = false;

        public abstract void DisposeManaged();

        public void Dispose()
        {
            Dispose(true);
            // After an explicit dispose, the finalizer is no longer needed, so it is taken off the
            // finalization queue.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// dispose is true from Dispose() and false from the finalizer, so managed cleanup is
        /// skipped when called during finalization, and unmanaged cleanup runs in both cases.
        /// </summary>
        void Dispose(bool dispose)
        {
            lock (this)
            {
                if (!mDisposed)
                {
                    mDisposed = true;
                    if (dispose)
                        DisposeManaged();
                    DisposeUnmanaged();
                }
            }
        }

        public virtual void DisposeUnmanaged()
        {
        }

        /// <summary>
        /// Only reached if Dispose() was never called, and then it runs DisposeUnmanaged alone.
        /// </summary>
        ~Disposable()
        {
            Dispose(false);
        }
    }

    #region Tables
    /** 2D Dictionary supporting concurrent access for fast read and sequential access for write/remove operations.
    */
    public class ConcurrentTable2D<TKey1, TKey2, TValue>
    {
        /// <summary>
        /// Tuple keys compare by their two components, so a key built again with Tuple.Create or
        /// new Tuple finds the same entry.
        /// </summary>
        readonly ConcurrentDictionary<Tuple<TKey1, TKey2>, List<TValue>> mTable = new ConcurrentDictionary<Tuple<TKey1, TKey2>, List<TValue>>();
        /// <summary>
        /// A static field is shared by every table with the same type arguments, so callers must
        /// not add to the list that a miss returns.
        /// </summary>
        protected static readonly List<TValue> EmptyList = new List<TValue>();

        /// <summary>
        /// Returns the stored list itself, not a copy, so later Add and Remove calls show through
        /// it; a missing pair yields EmptyList instead of null.
        /// </summary>
        public IList<TValue> this[TKey1 key1, TKey2 key2]
        {
            get
            {
                List<TValue> value;
                if (mTable.TryGetValue(Tuple.Create(key1, key2), out value))
                    return value;
                return EmptyList;
            }
        }

        /// <summary>
        /// Both members expose the live dictionary, which holds only key pairs that still have at
        /// least one value.
        /// </summary>
        public ICollection<Tuple<TKey1, TKey2>> Keys { get { return mTable.Keys; } }
        public IDictionary<Tuple<TKey1, TKey2>, List<TValue>> Content { get { return mTable; } }

        /**Add value - caution: this is not thread safe.
        */
        public void Add(TKey1 key1, TKey2 key2, TValue item)
        {
            // A new list is allocated on every call but kept only when the pair is new. For
            // example, Add(1,2,"a") and then Add(1,2,"b") leave this[1,2] as ["a","b"].
            mTable.GetOrAdd(Tuple.Create(key1, key2), new List<TValue>()).Add(item);
        }

        /**Remove value - caution: this is not thread safe.
        */
        public bool Remove(Tuple<TKey1, TKey2> key, TValue value)
        {
            bool removed = false;
            List<TValue> list;
            if (mTable.TryGetValue(key, out list))
            {
                // List.Remove drops only the first equal item, so a value added twice needs two
                // removals.
                removed = list.Remove(value);
                // Following the example above, removing "a" and then "b" empties the list, the
                // pair is removed, and this[1,2] returns EmptyList again.
                if (list.Count == 0)
                    mTable.TryRemove(key, out list);
            }
            return removed;
        }

        /**Remove value - caution: this is not thread safe.
       */
        public bool Remove(TKey1 key1, TKey2 key2, TValue value)
        {
            // Wraps the two keys into a Tuple and uses the overload above.
            return Remove(new Tuple<TKey1, TKey2>(key1, key2), value);
        }

        /**Returns the total nof elements in the TD2D.
         * 
         * Access without locking since its assumed
         * that complete collection is immutable during call.
         */
         public int GetTotalNofElements()
        {
            // Adds up the lengths of all the lists; lists of 2 and 3 values give 5.
            int totalSize = 0;
            foreach (List<TValue> entry in mTable.Values)
            {
                totalSize += entry.Count;
            }
            return totalSize;
        }
    }
    /** 1D Dictionary supporting concurrent access for fast read and sequential access for write/remove operations.
    */
    public class ConcurrentTable1D<TKey1, TValue>
    {
        /// <summary>
        /// Protected, unlike in the 2D table, so subclasses can work on the dictionary directly.
        /// </summary>
        readonly protected ConcurrentDictionary<TKey1, List<TValue>> mTable = new ConcurrentDictionary<TKey1, List<TValue>>();
        protected static readonly List<TValue> EmptyList = new List<TValue>();

        /// <summary>
        /// As in the 2D table: on a miss this returns the live list or the shared EmptyList, never
        /// null.
        /// </summary>
        public IList<TValue> this[TKey1 key1]
        {
            get
            {
                List<TValue> value;
                if (mTable.TryGetValue(key1, out value))
                    return value;
                return EmptyList;
            }
        }

        public IDictionary<TKey1, List<TValue>> Content { get { return mTable; } }

        /**Returns the total nof elements in the TD1D.
         * 
         * Access without locking since its assumed
         * that complete collection is immutable during call.
         */
        public int GetTotalNofElements()
        {
            int totalSize = 0;
            foreach (List<TValue> entry in mTable.Values)
            {
                totalSize += entry.Count;
            }
            return totalSize;
        }

        public void Add(TKey1 key1, TValue item)
        {
            // Same behavior as the 2D Add, including the list allocated on each call, but with a
            // single key.
            mTable.GetOrAdd(key1, new List<TValue>()).Add(item);
        }

        /** Remove value - caution: this is not thread safe.
        */
        public bool Remove(TKey1 key, TValue value)
        {
            bool removed = false;
            List<TValue> list;
            if (mTable.TryGetValue(key, out list))
            {
                removed = list.Remove(value);
                // Removing the last value drops the key, so Content lists only keys that still
                // hold values.
                if (list.Count == 0)
                    mTable.TryRemove(key, out list);
            }
            return removed;
        }
    }
    #endregion

    public static class ActiveObjectExtension
    {
        /// <summary>
        /// The value is captured in a closure when this is called, and the action runs later,
        /// whenever the active object runs the scheduled delegate.
        /// </summary>
        public static void Schedule<T>(this IActiveObject ao, Action<T> action, T data)
        {
            ao.Schedule(() => action(data));
        }
        public static void Schedule<T, V>(this IActiveObject ao, Action<T, V> action, T data1, V data2)
        {
            ao.Schedule(() => action(data1, data2));
        }
    }
    public static class PersistTypesExtension
    {
        /// <summary>
        /// Properties are filled only when null, so values set by the caller are never overwritten;
        /// the same item is returned so calls can be chained.
        /// </summary>
        public static AttributeItem SetDefaultProperties(this AttributeItem item)
        {
            if (item.Properties == null)
            {
                Dus.Trace2("Setting default properties");
                item.Properties = PersistProperties.CreateDefaultAttributeProperties(
                    AccessType.ACCESS_READ_WRITE,
                    BackupType.NORMAL_BACKUP,
                    false,
                    false);
            }
            return item;
        }
        /// <summary>
        /// Same defaults as the AttributeItem overload but without the trace message.
        /// </summary>
        public static AttributeItemByPath SetDefaultProperties(this AttributeItemByPath item)
        {
            if (item.Properties == null)
            {
                item.Properties = PersistProperties.CreateDefaultAttributeProperties(
                    AccessType.ACCESS_READ_WRITE,
                    BackupType.NORMAL_BACKUP,
                    false,
                    false);
            }
            return item;
        }
    }

    public class PersistException : Exception
    {
        public PersistException(string message) : base(message) { }
    }

    public class Diagnostics
    {
        public static void Trace2(string message)
        {
            Dus.Trace2(message);
        }
        public static void Trace3(string message)
        {
            Dus.Trace3(message);
        }
    }
    //Provides a way to detect which processes lock a file.
    public static class FileUtil
    {
        /// <summary>
        /// Values and structures for the Restart Manager calls; the field order and marshaling
        /// attributes must stay as they are for the native layout to match.
        /// </summary>
        const int RmRebootReasonNone = 0;
        const int CCH_RM_MAX_APP_NAME = 255;
        const int CCH_RM_MAX_SVC_NAME = 63;
        enum RmAppType
        {
            RmUnknownApp = 0,
            RmMainWindow = 1,
            RmOtherWindow = 2,
            RmService = 3,
            RmExplorer = 4,
            RmConsole = 5,
            RmCritical = 1000
        }

        struct RmUniqueProcess
        {
            public int dwProcessId;
            public System.Runtime.InteropServices.ComTypes.FILETIME ProcessStartTime;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct RmProcessInfo
        {
            public RmUniqueProcess Process;

            /// <summary>
            /// The size is one more than the name limit to make room for the terminating null
            /// character.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CCH_RM_MAX_APP_NAME + 1)]
            public string strAppName;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CCH_RM_MAX_SVC_NAME + 1)]
            public string strServiceShortName;

            public RmAppType ApplicationType;
            public uint AppStatus;
            public uint TSSessionId;

            [MarshalAs(UnmanagedType.Bool)]
            public bool bRestartable;
        }

        /// <summary>
        /// Registers only file names here: WhoIsLocking passes zero applications and zero services,
        /// with null arrays.
        /// </summary>
        [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
        static extern int RmRegisterResources(uint pSessionHandle,  
                                              uint nFiles,
                                              string[] rgsFilenames,
                                              uint nApplications,
                                              [In] RmUniqueProcess[] rgApplications,
                                              uint nServices,
                                              string[] rgsServiceNames);

   
        [DllImport("rstrtmgr.dll", CharSet = CharSet.Auto)]
        static extern int RmStartSession(out uint pSessionHandle, int dwSessionFlags, string strSessionKey);
        [DllImport("rstrtmgr.dll")]
        static extern int RmEndSession(uint pSessionHandle);

        [DllImport("rstrtmgr.dll")]
        static extern int RmGetList(uint dwSessionHandle,  
                                    out uint pnProcInfoNeeded,  
                                    ref uint pnProcInfo, 
                                    [In, Out] RmProcessInfo[] rgAffectedApps, 
                                    ref uint lpdwRebootReasons);

        /// <summary> 
        /// Find out what process(es) have a lock on the specified file. 
        /// </summary> 
        /// <param name="path">Path of the file.</param> 
        /// <returns>Processes locking the file</returns> 
        /// <remarks>See also:  
        /// http://msdn.microsoft.com/en-us/library/windows/desktop/aa373661(v=vs.85).aspx 
        /// </remarks> 
        public static List<Process> WhoIsLocking(string path)
        {
            // A new GUID string is the session key, so each call gets its own Restart Manager
            // session.
            uint handle = 0;
            string key = Guid.NewGuid().ToString();
            List<Process> processes = new List<Process>();

            try
            {
                int res = RmStartSession(out handle, 0, key);
                if (res != 0) throw new Exception("Could not begin restart session.  Unable to determine file locker.");


                uint pnProcInfoNeeded = 0,
                    pnProcInfo = 0,
                    lpdwRebootReasons = RmRebootReasonNone;


                string[] resources = new string[] { path }; // Just checking on one resource.

                res = RmRegisterResources(handle, (uint)resources.Length, resources, 0, null, 0, null);

                if (res != 0) throw new Exception("Could not register resource.");                                    

                //Note: there's a race condition here -- the first call to RmGetList() returns 
                //      the total number of process. However, when we call RmGetList() again to get
                //      the actual processes this number may have increased.
                res = RmGetList(handle, out pnProcInfoNeeded, ref pnProcInfo, null, ref lpdwRebootReasons);

                // If this first call returns 0, no process holds the file, and the empty list is
                // returned.
                if (res == 234) // ERROR_MORE_DATA: we need a bigger array
                {
                    // Create an array to store the process results
                    RmProcessInfo[] processInfo = new RmProcessInfo[pnProcInfoNeeded];
                    pnProcInfo = pnProcInfoNeeded;

                    // Get the list
                    res = RmGetList(handle, out pnProcInfoNeeded, ref pnProcInfo, processInfo, ref lpdwRebootReasons);
                    if (res == 0)
                    {
                        // On success, pnProcInfo holds the number of entries actually filled,
                        // which sets the list size and the loop bound.
                        processes = new List<Process>((int)pnProcInfo);

                        // Enumerate all of the results and add them to the  
                        // list to be returned 
                        for (int i = 0; i < pnProcInfo; i++)
                        {
                            try
                            {
                                // Each process id is turned into a Process object; a process that
                                // has exited in the meantime throws ArgumentException and is
                                // skipped, so 2 entries can yield 1 process.
                                processes.Add(Process.GetProcessById(processInfo[i].Process.dwProcessId));
                            }
                            // catch the error -- in case the process is no longer running 
                            catch (ArgumentException) { }
                        }
                    }
                    else throw new Exception("Could not list processes locking resource.");
                }
                else if (res != 0) throw new Exception("Could not list processes locking resource. Failed to get size of result.");
            }
            catch (Exception)
            {
                // All failures, including the exceptions thrown above, end here; they are traced
                // instead of passed on, so the caller gets an empty list rather than an error.
                Dus.Trace1("Unable to detected processes that lock file:" + path);
            }
            finally
            {
                // Runs on every path, including after a failed session start.
                RmEndSession(handle);
            }

            return processes;
        }
    }

}
