using System;
using System.Collections;
using System.Diagnostics;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Security;
using System.Security.Principal;
using System.Runtime.Serialization.Formatters;
using Brirarel;

namespace Main.Data
{
    /// <summary>
    /// What one running instance offers the others over an IPC channel named after its process id
    /// (<see cref="AppInfo.GetIpcChannelName"/>): bring its main window to the front, and hear that the resident
    /// setting changed.
    /// </summary>
    public class SharedInfo : MarshalByRefObject
    {
        private const string ObjName = "SharedInfo";

        private bool _isListened;

        public event EventHandler MainWindowActivated;
        public event EventHandler ResidentStatusChanged;

        /// <summary>The database this instance has open (read in this process only).</summary>
        public string StartUpFilePath { get; set; }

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
                var properties = new Hashtable
                {
                    ["portName"] = AppInfo.GetIpcChannelName(Process.GetCurrentProcess().Id),
                    ["authorizedGroup"] = WindowsIdentity.GetCurrent().Name,
                };
                var sinkProvider = new BinaryServerFormatterSinkProvider {TypeFilterLevel = TypeFilterLevel.Low};
                ChannelServices.RegisterChannel(new IpcServerChannel(properties, sinkProvider), true);
                RemotingServices.Marshal(this, ObjName, typeof(SharedInfo));
                _isListened = true;
                return true;
            }
            catch (Exception ex) when (ex is RemotingException || ex is SecurityException || ex is NotSupportedException)
            {
            }
            return false;
        }

        public void ActivateMainWindow()
        {
            MainWindowActivated?.Invoke(this, EventArgs.Empty);
        }

        public void InvokeResidentStatusChanged()
        {
            ResidentStatusChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Runs the action on the instance of the given process; false when it can't be reached.
        /// </summary>
        public static bool UseSharedInfo(int processId, Action<SharedInfo> action)
        {
            try
            {
                var clientChannel = new IpcClientChannel();
                ChannelServices.RegisterChannel(clientChannel, true);
                var success = true;
                try
                {
                    var url = $"ipc://{AppInfo.GetIpcChannelName(processId)}/{ObjName}";
                    var sharedInfo = (SharedInfo)Activator.GetObject(typeof(SharedInfo), url);
                    action(sharedInfo);
                }
                catch (Exception ex) when (ex is RemotingException || ex is SecurityException || ex is NotSupportedException)
                {
                    success = false;
                }
                ChannelServices.UnregisterChannel(clientChannel);
                return success;
            }
            catch (Exception ex) when (ex is RemotingException || ex is SecurityException || ex is NotSupportedException)
            {
            }
            return false;
        }
    }
}
