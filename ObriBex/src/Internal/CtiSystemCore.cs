/*
 * Coordinates call delivery between processes on one machine. A single CtiSystemCore per process
 * counts Start calls. The first Start opens an IPC remoting server that exposes SharedInfo and
 * records the process id in a JSON set, which is kept in a named memory-mapped file guarded by a
 * named mutex. Send serializes a call once, connects to the SharedInfo of every recorded process,
 * raises PhoneCalled there, and drops ids that could not be reached. SharedMemory handles the
 * map's length-prefixed layout and retries the lock once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Runtime.Serialization.Json;
using System.Threading;

namespace ObriBex.Internal
{
    public class CtiSystemCore
    {
        private const string AccessKey = "cti-2017/02/17";

        private static readonly CtiSystemCore Core = new CtiSystemCore();

        private readonly SharedInfo _sharedInfo = new SharedInfo();
        private readonly SharedMemory _sharedMemory = new SharedMemory("cti");
        private readonly object _lock = new object();
        private int _openCount;

        internal SharedInfo SharedInfo => _sharedInfo;

        private CtiSystemCore()
        {
        }

        /// <summary>
        /// Any id other than AccessKey returns null, including the default null.
        /// </summary>
        public static CtiSystemCore GetInstance(string id = null)
        {
            if (id != AccessKey)
                return null;
            return Core;
        }

        public bool Start()
        {
            lock (_lock)
            {
                // Later Starts only add to the count; the channel and the process id entry are set
                // up once.
                if (_openCount > 0)
                {
                    _openCount++;
                    return true;
                }
                // Listen returns true at once if it is already listening, so a Start after the
                // count has fallen to zero only re-adds the process id.
                if (!_sharedInfo.Listen())
                    return false;
                _sharedMemory.Use(content =>
                {
                    var id = Process.GetCurrentProcess().Id;
                    content.ProcessIdSet.Add(id);
                    return true;
                });
                _openCount++;
                return true;
            }
        }

        public void Stop()
        {
            lock (_lock)
            {
                // Stop calls beyond the count are ignored, so the count never goes negative.
                if (_openCount <= 0)
                    return;
                // The id is removed only when the last Start is balanced. The IPC server stays
                // registered.
                if (_openCount == 1)
                    _sharedMemory.Use(content =>
                    {
                        var id = Process.GetCurrentProcess().Id;
                        content.ProcessIdSet.Remove(id);
                        return true;
                    });
                _openCount--;
            }
        }

        public void Send(CtiCallInfo callInfo)
        {
            Send(callInfo, null);
        }

        public void Send(CtiCallInfo callInfo, SenderInfo sender)
        {
            // The call is serialized before the mutex is taken, and the same bytes go to every
            // listening process.
            var bytes = callInfo.Serialize(sender);
            _sharedMemory.Use(content =>
            {
                var procList = new List<int>();
                // Each remote call runs while the shared memory mutex is held, so Start, Stop and
                // Send in other processes wait until delivery finishes.
                foreach (var pid in content.ProcessIdSet)
                    if (SharedInfo.UseSharedInfo(pid, sharedInfo => sharedInfo.InvokePhoneCalled(bytes)))
                        procList.Add(pid);
                // The map is rewritten only when an id was dropped. For example, the set {10, 20,
                // 30} where process 20 cannot be reached gives procList {10, 30`}`; the counts 3
                // and 2 differ, so the shorter set is written back.
                bool isWritten = content.ProcessIdSet.Count != procList.Count;
                content.ProcessIdSet = new HashSet<int>(procList);
                return isWritten;
            });
        }

        /// <summary>
        /// The JSON shape stored in the memory-mapped file.
        /// </summary>
        public class SharedContent
        {
            public HashSet<int> ProcessIdSet { get; set; } = new HashSet<int>();
        }

        /// <summary>
        /// Wire form of CtiCallInfo for DataContractJsonSerializer, with dates as ticks and the
        /// optional sender attached.
        /// </summary>
        public class CallInfoContent
        {
            public string Tel { get; set; }
            public string TelFormed { get; set; }
            public long CalledTicks { get; set; }
            public int HistoryCount { get; set; }
            public long LatestHistoryTicks { get; set; }
            public string DbName { get; set; }
            public string GroupName { get; set; }
            public string PcName { get; set; }
            public string Device { get; set; }
            public string LineInfo { get; set; }
            public SenderInfo Sender { get; set; }
        }

        /// <summary>
        /// Travels with each call. CtiSystem compares ResellerKey with its own and writes a trace
        /// line on a mismatch only when IsDevelopingMode is true.
        /// </summary>
        public class SenderInfo
        {
            public string ResellerKey { get; set; }
            public bool IsDevelopingMode { get; set; }
        }
    }

    internal class PhoneCalledEventArgs : EventArgs
    {
        public CtiCallInfo Info { get; set; }
        public CtiSystemCore.SenderInfo Sender { get; set; }
    }

    /// <summary>
    /// Remoting object that each listening process publishes. Other processes obtain a proxy and
    /// call InvokePhoneCalled, which raises PhoneCalled inside the publishing process.
    /// </summary>
    internal class SharedInfo : MarshalByRefObject
    {
        internal const string CompanyName = "ExampleVendor";
        internal const string LibName = "ObriBexLib";
        private const string ObjName = "SharedInfo";

        private bool _isListened;

        public event EventHandler<PhoneCalledEventArgs> PhoneCalled;

        /// <summary>
        /// A null lease keeps the published object alive for the life of the process, instead of
        /// letting it expire after idle time.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        public bool Listen()
        {
            if (_isListened)
                return true;

            try
            {
                // The port name includes the process id, so each process gets its own channel and
                // a sender can find it from the id alone. authorizedGroup limits connections to
                // the current Windows account.
                var properties = new System.Collections.Hashtable
                {
                    ["portName"] = GetIpcChannelName(Process.GetCurrentProcess().Id),
                    ["authorizedGroup"] = System.Security.Principal.WindowsIdentity.GetCurrent().Name
                };
                // The Low filter level limits which types the binary formatter will deserialize
                // from callers.
                var sinkProvider = new System.Runtime.Remoting.Channels.BinaryServerFormatterSinkProvider
                {
                    TypeFilterLevel = System.Runtime.Serialization.Formatters.TypeFilterLevel.Low
                };
                System.Runtime.Remoting.Channels.ChannelServices.RegisterChannel(
                    new System.Runtime.Remoting.Channels.Ipc.IpcServerChannel(properties, sinkProvider), true);
                System.Runtime.Remoting.RemotingServices.Marshal(this, ObjName, typeof(SharedInfo));
                _isListened = true;
                return true;
            }
            catch (Exception ex) when (
                ex is System.Runtime.Remoting.RemotingException ||
                ex is System.Security.SecurityException ||
                ex is NotSupportedException)
            {
            }
            // Registration failures of the three filtered kinds return false; any other exception
            // propagates to Start.
            return false;
        }

        /// <summary>
        /// Runs on a remoting thread in the receiving process. A payload that fails to deserialize
        /// is still raised with Info null, and CtiSystem ignores it.
        /// </summary>
        public void InvokePhoneCalled(byte[] infoBytes)
        {
            CtiSystemCore.SenderInfo sender;
            var info = CtiCallInfo.Deserialize(infoBytes, out sender);
            PhoneCalled?.Invoke(this, new PhoneCalledEventArgs
            {
                Info = info,
                Sender = sender
            });
        }

        /// <summary>
        /// Returns true only when the action completed. The filtered remoting, security and
        /// not-supported errors return false, and Send treats them as a dead process.
        /// </summary>
        public static bool UseSharedInfo(int processId, Action<SharedInfo> action)
        {
            try
            {
                // A fresh client channel is registered for each call and unregistered afterwards.
                var clientChannel = new System.Runtime.Remoting.Channels.Ipc.IpcClientChannel();
                System.Runtime.Remoting.Channels.ChannelServices.RegisterChannel(clientChannel, true);
                var success = true;
                try
                {
                    var url = GetIpcUrl(GetIpcChannelName(processId));
                    // GetObject only creates a proxy; connection errors surface when the action
                    // calls through it.
                    var sharedInfo =
                        Activator.GetObject(typeof(SharedInfo), url) as SharedInfo;
                    action(sharedInfo);
                }
                catch (Exception ex) when (
                    ex is System.Runtime.Remoting.RemotingException ||
                    ex is System.Security.SecurityException ||
                    ex is NotSupportedException)
                {
                    success = false;
                }
                System.Runtime.Remoting.Channels.ChannelServices.UnregisterChannel(clientChannel);
                return success;
            }
            catch (Exception ex) when (
                ex is System.Runtime.Remoting.RemotingException ||
                ex is System.Security.SecurityException ||
                ex is NotSupportedException)
            {
            }
            return false;
        }

        private static string GetIpcChannelName(int processId)
        {
            // For example, process id 1234 gives a name ending in ".channel-1234", which matches
            // what that process registered in Listen.
            return string.Format("{0}.{1}.channel-{2}", CompanyName, LibName, processId);
        }

        private static string GetIpcUrl(string name)
        {
            return string.Format("ipc://{0}/{1}", name, ObjName);
        }
    }

    /// <summary>
    /// Cross-process store for SharedContent. It uses a named mutex and a named 10 KiB
    /// memory-mapped file, both derived from the same base name, so every process that uses the
    /// same name shares them.
    /// </summary>
    internal class SharedMemory
    {
        private readonly Mutex _memoryMutex;
        private readonly MemoryMappedFile _memoryMappedFile;
        private readonly DataContractJsonSerializer _serializer =
            new DataContractJsonSerializer(typeof(CtiSystemCore.SharedContent));

        public SharedMemory(string name)
        {
            var baseName = string.Format("{0}.{1}.SharedMemory.{2}", SharedInfo.CompanyName, SharedInfo.LibName, name);
            _memoryMutex = new Mutex(false, baseName + "-mutex");
            _memoryMappedFile = MemoryMappedFile.CreateOrOpen(baseName + "-map", 10 * 1024);
        }

        public void Use(Func<CtiSystemCore.SharedContent, bool> func)
        {
            // Makes up to two attempts. An AbandonedMutexException means a previous owner exited
            // while holding the mutex. This thread then owns it, releases it in finally, and tries
            // once more.
            for (int tryCount = 0; tryCount < 2; tryCount++)
                try
                {
                    _memoryMutex.WaitOne();
                    UseInternal(func);
                    break;
                }
                catch (AbandonedMutexException)
                {
                    continue;
                }
                finally
                {
                    _memoryMutex.ReleaseMutex();
                }
        }

        private void UseInternal(Func<CtiSystemCore.SharedContent, bool> func)
        {
            using (var accessor = _memoryMappedFile.CreateViewAccessor())
            {
                // An unreadable or empty map starts from an empty set, so the first process to
                // write creates the content.
                var content = ReadContent(_serializer, accessor) ?? new CtiSystemCore.SharedContent();
                // Writing only when func returns true avoids rewriting the map on read-only
                // visits.
                if (func(content))
                    WriteContent(_serializer, accessor, content);
            }
        }

        private static CtiSystemCore.SharedContent ReadContent(DataContractJsonSerializer serializer,
            MemoryMappedViewAccessor accessor)
        {
            try
            {
                // Layout: a 4-byte length at offset 0, followed by that many JSON bytes starting
                // at offset 4.
                var length = accessor.ReadInt32(0);
                if (length <= 0)
                    return null;
                var bytes = new byte[length];
                if (accessor.ReadArray(4, bytes, 0, length) != length)
                    return null;
                using (var stream = new MemoryStream(bytes))
                {
                    return serializer.ReadObject(stream) as CtiSystemCore.SharedContent;
                }
            }
            catch (Exception)
            {
                // A length larger than the view makes the read throw, and that is treated as no
                // content.
                return null;
            }
        }

        private static void WriteContent(DataContractJsonSerializer serializer,
            MemoryMappedViewAccessor accessor, CtiSystemCore.SharedContent content)
        {
            using (var stream = new MemoryStream())
            {
                serializer.WriteObject(stream, content);
                stream.Close();
                var bytes = stream.ToArray();
                // The new length always covers exactly the new bytes. Stale bytes left beyond it
                // by an earlier, longer write are never read.
                accessor.Write(0, bytes.Length);
                accessor.WriteArray(4, bytes, 0, bytes.Length);
            }
        }
    }
}
