/*
 * Snapshot of a connection status change with its success flag and progress; ExitRequest is its
 * only settable member.
 */
using System;

namespace DataStructure.Net
{
    public class DbConnectionEvent
    {
        public DbConnectionStatus Status { get; }

        public bool IsOk { get; }

        public double Progress { get; }

        public bool ExitRequest { get; set; }

        public DbConnectionEvent(DbConnectionStatus status, bool isOk, double progress)
        {
            Status = status;
            IsOk = isOk;
            Progress = progress;
        }
    }
}
