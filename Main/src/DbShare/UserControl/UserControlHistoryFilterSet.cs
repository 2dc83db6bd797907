/*
 * Holds optional criteria for history records and combines them into one predicate. Set the
 * properties, then call SetupFilterFunc; FilterFunc stays null until then. Each criterion that is
 * present adds a check, and a record passes only when every check passes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataStructure;
using WebApiCommon.License;
using WebApiCommon.ShareSpace.UserControl;

namespace Main.DbShare.UserControl
{
    internal class UserControlHistoryFilterSet
    {
        /// <summary>
        /// D1 and D2 are two separate inclusive ranges on the record's local time; when both are
        /// set, a record must fall within both.
        /// </summary>
        public DateTime? D1StartDateTime { get; set; }
        public DateTime? D1EndDateTime { get; set; }
        public DateTime? D2StartDateTime { get; set; }
        public DateTime? D2EndDateTime { get; set; }
        public HashSet<UserControlType> ControlTypeSet { get; set; }
        public HashSet<SpaceUserId> UserSet { get; set; }
        public HashSet<TerminalId> TerminalSet { get; set; }
        public HashSet<DbId> DbSet { get; set; }
        public string Description { get; set; }

        public Func<UserControlHistoryViewRecord, bool> FilterFunc { get; private set; }

        public void SetupFilterFunc()
        {
            FilterFunc = GetFilterFunc();
        }

        private Func<UserControlHistoryViewRecord, bool> GetFilterFunc()
        {
            var funcs = new List<Func<UserControlHistoryViewRecord, bool>>();

            if (D1StartDateTime.HasValue)
            {
                // Which checks exist is fixed at setup, but these lambdas read the current
                // property value each time they run.
                funcs.Add(record => D1StartDateTime.Value <= record.GetLocalTime());
            }

            if (D1EndDateTime.HasValue)
            {
                funcs.Add(record => record.GetLocalTime() <= D1EndDateTime.Value);
            }

            if (D2StartDateTime.HasValue)
            {
                funcs.Add(record => D2StartDateTime.Value <= record.GetLocalTime());
            }

            if (D2EndDateTime.HasValue)
            {
                funcs.Add(record => record.GetLocalTime() <= D2EndDateTime.Value);
            }

            // A null or empty set applies no filter, because a null Count makes the comparison
            // false.
            if (ControlTypeSet?.Count > 0)
            {
                funcs.Add(record => ControlTypeSet.Contains(record.GetControlType()));
            }

            if (UserSet?.Count > 0)
            {
                funcs.Add(record => UserSet.Contains(record.GetSpaceUserId()));
            }

            if (TerminalSet?.Count > 0)
            {
                funcs.Add(record => TerminalSet.Contains(record.GetTerminalId()));
            }

            if (DbSet?.Count > 0)
            {
                funcs.Add(record => DbSet.Contains(record.GetDbId()));
            }

            // The trimmed text is captured once; matching is a plain substring test, and a record
            // with no description fails it.
            var d2 = Description?.Trim();
            if (!string.IsNullOrEmpty(d2))
            {
                funcs.Add(record => record.Description?.Contains(d2) ?? false);
            }

            // With no criteria every record passes. With only ControlTypeSet set, that single
            // check is returned directly. With three checks, All stops at the first one that
            // fails.
            switch (funcs.Count)
            {
            case 0:
                return record => true;
            case 1:
                return funcs[0];
            default:
                return record => funcs.All(l => l(record));
            }
        }
    }
}
