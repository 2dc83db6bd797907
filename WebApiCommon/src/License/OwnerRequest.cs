/*
 * Defines the request body for owner operations and its payload types. OwnerRequest carries the
 * owner's email and name. It also has fields annotated for particular commands: a license count,
 * an option to add, a new email, target license or option ids, and a pay space. The Get... helpers
 * wrap the raw longs into typed ids. OptionData keeps the option type and limit date as ints and
 * converts them through OptionType and TimeUtility date serials.
 */
using CommonData;
using UtilitiesLib.Basic;
using WebApiCommon.ShareSpace;

namespace WebApiCommon.License
{
    /// <summary>
    /// ウェブAPI OwnerInfo ほか専用の入力構造体。
    /// </summary>
    public class OwnerRequest : WebApiRequest
    {
        /// <summary>
        /// オーナーのE-メール。
        /// </summary>
        public string OwnerEmail { get; set; }
        
        /// <summary>
        /// オーナーの名前。
        /// </summary>
        public string OwnerName { get; set; }
        
        /// <summary>
        /// AddLicense で使用する
        /// </summary>
        public int AddLicenses { get; set; }
        
        /// <summary>
        /// AddOption で使用する
        /// </summary>
        public OptionData AddOption { get; set; }

        /// <summary>
        /// ChangeOwnerEmail で使用する
        /// </summary>
        public string NewEmail { get; set; }

        /// <summary>
        /// DeleteLicense で使用する
        /// </summary>
        public long TargetLicense { get; set; }
        
        /// <summary>
        /// DeleteOption で使用する
        /// </summary>
        public long TargetOption { get; set; }
        
        /// <summary>
        /// UpdatePaySpace, DeletePaySpace で使用する。
        /// スペースIDと契約Limit配列。
        /// </summary>
        public PaySpaceData TargetPaySpace { get; set; }

        /// <summary>
        /// TargetLicense travels as a bare long, and 0 becomes LicenseId.Empty.
        /// </summary>
        public LicenseId GetTargetLicenseId()
        {
            return LicenseId.Get(TargetLicense);
        }
        
        public OptionId GetTargetOptionId()
        {
            return OptionId.Get(TargetOption);
        }
    }

    public class PaySpaceData
    {
        public long Space { get; set; }
        /// <summary>
        /// Holds limit dates as TimeUtility date serials, the same form PaySpaceResult.Limits uses.
        /// </summary>
        public int[] Limits { get; set; }

        public SpaceId GetSpaceId()
        {
            return SpaceId.Get(Space);
        }
    }

    /// <summary>
    /// ウェブAPI AddOption で送るオプション情報構造体。
    /// </summary>
    public class OptionData
    {
        public int Type { get; set; }
        public int Limit { get; set; }
        public int Count { get; set; }

        /// <summary>
        /// Builds the payload from typed values: the enum is stored as its int and the date as its
        /// serial. GetOptionType and GetLimitDate reverse these conversions.
        /// </summary>
        public static OptionData Get(CommonData.OptionType type, System.DateTime limitDate, int count)
        {
            return new OptionData {Type = (int)type, Limit = TimeUtility.GetDateSerial(limitDate), Count = count};
        }

        /// <summary>
        /// Type arrives as a raw int, so values outside OptionType's defined members can reach
        /// here. Checking this first matters because the cast in GetOptionType accepts any int.
        /// </summary>
        public bool IsValidType()
        {
            return System.Enum.IsDefined(typeof(OptionType), Type);
        }

        public CommonData.OptionType GetOptionType()
        {
            return (CommonData.OptionType)Type;
        }

        public System.DateTime GetLimitDate()
        {
            return TimeUtility.ParseDateSerial(Limit);
        }
    }
}
