/*
 * Exception whose only payload is a DetailItem, handed to whoever catches it through the read-only
 * Target property.
 */
using System;

namespace Main.DbHistory
{
    class DbHistoryTargetFoundException : Exception
    {
        public DbHistoryViewModel.DetailItem Target { get; }

        public DbHistoryTargetFoundException(DbHistoryViewModel.DetailItem target)
        {
            Target = target;
        }
    }
}
