/*
 * Reseller details covering id, names, trial length, connection type, key, contact and memo, with
 * GetHead copying just the key and name into the smaller CtiResellerInfoHead.
 */
namespace WebApiCommon.CtiActivation
{
    public class CtiResellerInfo
    {
        public CtiResellerId ResellerId { get; set; }
        
        public string ResellerName { get; set; }

        public string AppName { get; set; }
        
        /// <summary>
        /// Days added to the given day to form a trial's limit date in
        /// CtiActivationInfo.GetLimitDateSerial.
        /// </summary>
        public int TrialDays { get; set; }

        public CtiConnectionType ConnectionType { get; set; }

        public string ResellerKey { get; set; }

        public string Email { get; set; }

        public string Memo { get; set; }

        public CtiResellerInfoHead GetHead()
        {
            return new CtiResellerInfoHead
            {
                ResellerKey = this.ResellerKey,
                ResellerName = this.ResellerName
            };
        }
    }

    public class CtiResellerInfoHead
    {
        public string ResellerKey { get; set; }

        public string ResellerName { get; set; }
    }
}
