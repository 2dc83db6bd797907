/*
 * Holds one activation's reseller, trial flag and developing hours, and derives a trial's limit
 * date serial from the reseller's trial days.
 */
using System;
using UtilitiesLib.Basic;

namespace WebApiCommon.CtiActivation
{
    public class CtiActivationInfo
    {
        public CtiResellerInfo ResellerInfo { get; set; }

        public bool IsTrial { get; set; }

        public int DevelopingHours { get; set; }

        public bool IsDevelopingMode => this.DevelopingHours > 0;

        public int GetLimitDateSerial(DateTime today)
        {
            // Non-trial activations return 0 instead of a date serial; trials need ResellerInfo
            // set, since its TrialDays is read.
            if (!this.IsTrial) { return 0; }
            return TimeUtility.GetDateSerial(today.AddDays(this.ResellerInfo.TrialDays));
        }
    }
}
