/*
 * Reads a preset name list and the active preset index from one registry key, and watches that key
 * for value changes on a background thread. The constructor opens the key read-only through
 * RegistryKey for the plain reads. ThreadLoop opens a second, native handle to the same hive and
 * path, which RegNotifyChangeKeyValue needs. Each index read first refreshes the cached names, so
 * the index is checked against a name list no older than the call. Start and Stop share a lock and
 * a terminate event with the thread, and changes and thread failures are reported through
 * mRegistryChanged and mErrorOccurred, both raised on the monitoring thread.
 */
using System;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.ComponentModel;

namespace BraroTix
{
    using IntelStateMonitor;

    /// <summary>
    /// Thrown by the constructor when the key cannot be opened, and by the value readers when a
    /// value is missing or has the wrong kind; SystemStateMonitorSet catches it to skip the preset
    /// monitor.
    /// </summary>
    [Serializable]
    public class ApoRegistryMonitorException : System.Exception
    {
        public ApoRegistryMonitorException(string message) : base(message) { }
    }

    public class ApoRegistryMonitor : IDisposable
    {
        private const string settingsRegistryKeyPath = @"SOFTWARE\\Intel\\IntelSstApoSettings\\";
        private const string presetIndexRegistryKeyValueName = "ApoPresetIndex";
        private const string presetLiteralsRegistryKeyValueName = "ApoPresetLiterals";

        /// <summary>
        /// Slot 0 of the name array always holds the Undefined entry, and GetCurrentApoPresetIndex
        /// returns this index whenever the registry index has no matching name.
        /// </summary>
        private const int undefinedPresetIndex = 0x00;
        private const string undefinedPresetLiteral = @"Undefined";

        /// <summary>
        /// Native access rights combined in ThreadLoop: query, notify, standard read, and the flag
        /// that selects the 64-bit registry view.
        /// </summary>
        private const int keyQueryValue = 0x0001;
        private const int keyNotify = 0x0010;
        private const int standardRightsRead = 0x00020000;
        private const int keyWow64_64Key = 0x0100;

        /// <summary>
        /// Cached results of ComputeApoPresetLiterals: the count includes the Undefined entry, and
        /// the stored text is the whitespace-stripped literal string that the next call compares
        /// against.
        /// </summary>
        private int mNumberOfPresetLiterals = 0;
        private string mCurrentPresetLiteralsRegistryValue = null;
        private string[] mCurrentPresetNames = null;
        private readonly object mThreadLock = new object();
        /// <summary>
        /// Shared with the monitoring thread: Stop sets it to end the wait in ThreadLoop, and Start
        /// resets it first, so a signal left by an earlier Stop does not end the new thread at
        /// once.
        /// </summary>
        private readonly ManualResetEvent mEventTerminate = new ManualResetEvent(false);

        /// <summary>
        /// Predefined hive handle taken from hiveDictionary for the native open in ThreadLoop; it
        /// matches the hive the constructor opened.
        /// </summary>
        private IntPtr mRegHive;
        private RegistryKey mRegistryKey;
        private Thread mRegistryMonitoringThread = null;

        /// <summary>
        /// VALUE reports changes to values; because ThreadLoop watches the subtree, values in
        /// subkeys count too.
        /// </summary>
        private readonly RegistryChangeNotifyFilter mRegistryFilter = RegistryChangeNotifyFilter.VALUE;
        private bool mDisposed;

        /// <summary>
        /// Raised on the monitoring thread after each change notification, with null event args, so
        /// handlers reread the registry to learn what changed.
        /// </summary>
        public event EventHandler mRegistryChanged;
        protected virtual void OnRegistryChanged()
        {
            var handler = mRegistryChanged;
            if (handler != null)
                handler(this, null);
        }

        /// <summary>
        /// Raised on the monitoring thread with the exception that ended ThreadLoop; by then the
        /// loop has stopped.
        /// </summary>
        public event ErrorEventHandler mErrorOccurred;
        protected virtual void OnError(Exception ex)
        {
            var handler = mErrorOccurred;
            if (handler != null)
                handler(this, new ErrorEventArgs(ex));
        }

        /// <summary>
        /// Maps each managed hive to the predefined root handle value that RegOpenKeyEx accepts, so
        /// ThreadLoop can open the same path natively.
        /// </summary>
        private static readonly Dictionary<RegistryHive, IntPtr> hiveDictionary = new Dictionary<RegistryHive, IntPtr>()
        {
            { RegistryHive.ClassesRoot,     new IntPtr(unchecked((int)0x80000000)) },
            { RegistryHive.CurrentUser,     new IntPtr(unchecked((int)0x80000001)) },
            { RegistryHive.LocalMachine,    new IntPtr(unchecked((int)0x80000002)) },
            { RegistryHive.Users,           new IntPtr(unchecked((int)0x80000003)) },
            { RegistryHive.PerformanceData, new IntPtr(unchecked((int)0x80000004)) },
            { RegistryHive.CurrentConfig,   new IntPtr(unchecked((int)0x80000005)) },
            { RegistryHive.DynData,         new IntPtr(unchecked((int)0x80000006)) },
        };

        /// <summary>
        /// adminRightsAreRequired picks HKEY_LOCAL_MACHINE (true, the default) or
        /// HKEY_CURRENT_USER. On a 64-bit OS the 64-bit view is used, so a 32-bit process reads the
        /// native key rather than the redirected one.
        /// </summary>
        public ApoRegistryMonitor(bool adminRightsAreRequired = true)
        {
            RegistryHive registryHive = adminRightsAreRequired ? RegistryHive.LocalMachine : RegistryHive.CurrentUser;
            RegistryView registryView = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32;
            try
            {
                // OpenSubKey opens read-only and returns null when the path is absent. Failures
                // such as denied access throw, and are rewrapped here with the path.
                mRegistryKey = RegistryKey.OpenBaseKey(registryHive, registryView).OpenSubKey(settingsRegistryKeyPath);
            }
            catch (Exception e)
            {
                throw new ApoRegistryMonitorException("Could not open registry key " + settingsRegistryKeyPath + " : " + e.Message);
            }

            if (mRegistryKey == null)
                throw new ApoRegistryMonitorException("Could not open registry key " + settingsRegistryKeyPath);

            this.mRegHive = hiveDictionary[registryHive];
        }

        /// <summary>
        /// Returns the raw value only if it exists and has the expected kind, so the two typed
        /// readers below get a value of the kind they convert. Otherwise it throws
        /// ApoRegistryMonitorException naming the value.
        /// </summary>
        private object GetValueAs(string valueName, RegistryValueKind kind)
        {
            object valueObject = mRegistryKey.GetValue(valueName);
            if (valueObject == null)
            {
                throw new ApoRegistryMonitorException(valueName + " name/value pair does not exist in " + mRegistryKey.Name);
            }
            if (mRegistryKey.GetValueKind(valueName) != kind)
            {
                throw new ApoRegistryMonitorException(valueName + " registry key value has unexpected value type");
            }
            return valueObject;
        }

        private uint GetRegistryValueAsUint32(string valueName)
        {
            object valueObject = GetValueAs(valueName, RegistryValueKind.DWord);
            return (uint)Convert.ToInt32(valueObject);
        }

        private string GetRegistryValueAsString(string valueName)
        {
            return Convert.ToString(GetValueAs(valueName, RegistryValueKind.String));
        }

        /// <summary>
        /// Rebuilds the preset name array from a semicolon-separated string. For example "A; B ;C;"
        /// loses its whitespace to "A;B;C;". It splits into A, B, C, dropping the empty trailing
        /// entry, and gains Undefined at slot 0, giving four names and a count of 4.
        /// </summary>
        public void ComputeApoPresetLiterals()
        {
            string currentPresetLiteralsRegistryValue = GetRegistryValueAsString(presetLiteralsRegistryKeyValueName);

            // Returns early, keeping the cached array and count, when the text read equals the
            // stored whitespace-stripped text from the last rebuild.
            if (currentPresetLiteralsRegistryValue == mCurrentPresetLiteralsRegistryValue)
                return;

            // All whitespace is removed, including inside names, so "Preset One" becomes
            // "PresetOne".
            currentPresetLiteralsRegistryValue = Regex.Replace(currentPresetLiteralsRegistryValue, @"\s+", "");

            var currentPresetNames = currentPresetLiteralsRegistryValue.Split(new char[] { ';' },
                StringSplitOptions.RemoveEmptyEntries).ToList();
            // prepend with undefined preset name
            currentPresetNames.Insert(undefinedPresetIndex, undefinedPresetLiteral);

            mNumberOfPresetLiterals = currentPresetNames.Count;
            mCurrentPresetNames = currentPresetNames.ToArray();

            mCurrentPresetLiteralsRegistryValue = currentPresetLiteralsRegistryValue;
        }

        /// <summary>
        /// Maps the zero-based registry index to a slot in the name array. With four names
        /// (Undefined, A, B, C), a registry value of 1 passes 1 &lt; 3 and returns 2 (B). A value
        /// of 3 or more returns 0 (Undefined). Throws ApoRegistryMonitorException if either value
        /// is missing or mistyped.
        /// </summary>
        public uint GetCurrentApoPresetIndex()
        {
            // refresh mNumberOfPresetLiterals if needed
            ComputeApoPresetLiterals();

            uint currentPresetValue = GetRegistryValueAsUint32(presetIndexRegistryKeyValueName);
            if (currentPresetValue >= mNumberOfPresetLiterals - 1)
                return undefinedPresetIndex;

            // register value is zero-based whereas ApoPresetLiterals starts at one
            return currentPresetValue + 1;
        }

        /// <summary>
        /// Returns the cached array itself, not a copy. A later rebuild assigns a new array to the
        /// field, leaving arrays handed out earlier as they were.
        /// </summary>
        public string[] GetApoPresetLiterals()
        {
            ComputeApoPresetLiterals();
            return mCurrentPresetNames;
        }

        /// <summary>
        /// True from Start until Stop clears the field. It stays true if the thread has ended
        /// through an error, and Start then returns without starting another thread.
        /// </summary>
        public bool IsMonitoringThreadRunning
        {
            get { return mRegistryMonitoringThread != null; }
        }

        /// <summary>
        /// Under mThreadLock a second call does nothing while a thread is recorded. The thread is a
        /// background thread, so it does not keep the process alive.
        /// </summary>
        public void Start()
        {
            if (mDisposed)
                throw new ObjectDisposedException(null, "This instance is already disposed");
            lock (mThreadLock)
            {
                if (IsMonitoringThreadRunning)
                {
                    return;
                }
                mEventTerminate.Reset();
                mRegistryMonitoringThread = new Thread(MonitorThread)
                {
                    IsBackground = true
                };
                mRegistryMonitoringThread.Start();
            }
        }

        /// <summary>
        /// Stops the monitoring thread. This method does not return until the thread has exited.
        /// </summary>
        public void Stop()
        {
            if (mDisposed)
                throw new ObjectDisposedException(null, "This instance is already disposed");
            // Join runs while mThreadLock is held, so a concurrent Start waits until the old
            // thread has exited. The caller also blocks until any handler running on the
            // monitoring thread returns.
            lock (mThreadLock)
            {
                if (IsMonitoringThreadRunning)
                {
                    // set event "RequestStop"
                    mEventTerminate.Set();
                    // wait for the thread to stop
                    mRegistryMonitoringThread.Join();
                    mRegistryMonitoringThread = null;
                }
            }
        }

        /// <summary>
        /// Entry point of the monitoring thread. Any exception from ThreadLoop, including
        /// Win32Exception from the native calls, is reported through mErrorOccurred instead of
        /// escaping the thread.
        /// </summary>
        private void MonitorThread()
        {
            try
            {
                ThreadLoop();
            }
            catch (Exception e)
            {
                OnError(e);
            }
        }

        private void ThreadLoop()
        {
            // Open Registry Key
            IntPtr regKeyHandle;
            // Opened with notify rights, which RegNotifyChangeKeyValue needs on this handle, and
            // in the same registry view as mRegistryKey, so a 32-bit process watches the key it reads.
            int res = NativeMethods.RegOpenKeyEx(mRegHive, settingsRegistryKeyPath,
                0, standardRightsRead | keyQueryValue | keyNotify | (Environment.Is64BitOperatingSystem ? keyWow64_64Key : 0), out regKeyHandle);

            if (res != 0)
            {
                throw new Win32Exception(res);
            }

            // Signalled by the registry through its native handle; created for each thread run and
            // disposed in the finally block.
            AutoResetEvent eventRegistryChanged = new AutoResetEvent(false);
            try
            {
                //WaitHandle.WaitAny returns the index of the set event.
                WaitHandle[] waitHandles = { mEventTerminate, eventRegistryChanged };

                // An asynchronous notification fires only once, so it is registered again at the
                // top of every iteration before the next wait.
                while (true)
                {
                    // Watch for changes in key value
                    res = NativeMethods.RegNotifyChangeKeyValue(regKeyHandle, true, mRegistryFilter,
                        eventRegistryChanged.SafeWaitHandle.DangerousGetHandle(), true);

                    if (res != 0)
                    {
                        throw new Win32Exception(res);
                    }

                    // wait for either RegistryChanged or RequestStop
                    switch(WaitHandle.WaitAny(waitHandles))
                    {
                        //0 is the terminate event present in waitHandles
                        case 0:
                            //terminate event => exit the thread gracefully
                            return;
                        // Any other index is the change event, which resets when WaitAny returns
                        // it, so the next iteration waits for a fresh signal. If both events are
                        // set, WaitAny reports index 0, so a stop takes precedence.
                        default:
                            //registry changed => fire registry changed event
                            OnRegistryChanged();
                            break;
                    }
                }
            }
            finally
            {
                // Always closes the native handle and then the event it signals, whether the loop
                // ended by stop or by an exception.
                if (regKeyHandle != IntPtr.Zero)
                {
                    NativeMethods.RegCloseKey(regKeyHandle);
                }
                eventRegistryChanged.Dispose();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Stops the thread before releasing the terminate event and the key, since ThreadLoop
        /// waits on that event. mDisposed is set only after Stop, so Stop's disposed check passes,
        /// and a second call skips the whole body.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!mDisposed)
            {
                Stop();
                if (disposing)
                {
                    mEventTerminate.Dispose();
                    mRegistryKey.Dispose();
                }
                mDisposed = true;
            }
        }
    }

    /// <summary>
    /// P/Invoke declarations for the three advapi32 registry calls used by ThreadLoop. Each returns
    /// a Win32 error code, zero on success, which ThreadLoop turns into Win32Exception.
    /// </summary>
    internal static class NativeMethods
    {
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern int RegOpenKeyEx(IntPtr hKey, string subKey, uint options, int samDesired, out IntPtr phkResult);

        [DllImport("advapi32.dll", SetLastError = true)]
        internal static extern int RegNotifyChangeKeyValue(IntPtr hKey, bool bWatchSubtree,
             RegistryChangeNotifyFilter dwNotifyFilter, IntPtr hEvent, bool fAsynchronous);

        [DllImport("advapi32.dll", SetLastError = true)]
        internal static extern int RegCloseKey(IntPtr hKey);
    }

    /// <summary>
    /// Flags that determine what is monitored for by RegNotifyChangeKeyValue. These flags can be combined with the OR operator.
    /// </summary>
    [Flags]
    public enum RegistryChangeNotifyFilter : uint
    {
        KEY = 0x00000001,
        ATTRIBUTE = 0x00000002,
        VALUE = 0x00000004,
        SECURITY = 0x00000008
    }
}
