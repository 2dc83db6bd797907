using CommonData;
using UtilitiesLib.Basic;

namespace WebApiCommon.License
{
    /// <summary>
    /// One option owned by an owner, with its limit date kept as a date serial.
    /// </summary>
    public class OptionResult
    {
        /// <summary>
        /// オプションを識別するID。
        /// </summary>
        public OptionId Option { get; set; }

        /// <summary>
        /// OptionType の値。
        /// </summary>
        public int Type { get; set; }

        /// <summary>
        /// Limit Date のシリアル値。
        /// </summary>
        public int Limit { get; set; }

        /// <summary>
        /// 有効かどうか。
        /// </summary>
        public bool IsValid { get; set; }

        /// <summary>
        /// オプションに関連するライセンスID。
        /// </summary>
        public LicenseId License { get; set; }

        public OptionType GetOptionType()
        {
            // No range check; an undefined Type yields an OptionType value outside the declared
            // members.
            return (OptionType)Type;
        }

        public System.DateTime GetLimitDate()
        {
            return TimeUtility.ParseDateSerial(Limit);
        }

        /// <summary>
        /// 有効かつLimit満たした状態かどうか。
        /// </summary>
        /// <returns></returns>
        public bool IsValidNow()
        {
            // The limit day itself still counts as valid because the comparison is <=. This uses
            // the machine's local today, not the JST date PaySpaceResult uses.
            return IsValid && 
                TimeUtility.GetDateSerial(System.DateTime.Today) <= Limit;
        }
    }
}
