/*
 * Event arguments carrying a message's event name, payload bytes, function version and message
 * info, all fixed at construction.
 */
using CommonData;

using System;

namespace DataStructure.Net
{
    public class DbMessageEventArgs : EventArgs
    {
        public VersionInfo FunctionVer { get; }

        public string EventName { get; }

        public byte[] Bytes { get; }

        public DbMessageInfo MessageInfo { get; }

        public DbMessageEventArgs(VersionInfo funcVer, string eventName, byte[] bytes, DbMessageInfo info)
        {
            FunctionVer = funcVer;
            EventName = eventName;
            Bytes = bytes;
            MessageInfo = info;
        }
    }
}
